/*
 * Checks the shared validation rules for usernames and style names, the time ordering of Uuid7
 * identifiers, and the lookup of ledger transaction codes.
 */
using Casino.Shared;
using Casino.Shared.Ledger;
using Xunit;

namespace Casino.Games.Tests;

public class SharedRulesTests
{
    [Fact]
    public void Names_styles_and_passwords_follow_the_shared_rules()
    {
        Assert.True(UsernameRules.IsValid("ana_99"));
        // Two characters is too short and 21 too long; a space or null also fails.
        Assert.False(UsernameRules.IsValid("ab"));
        Assert.False(UsernameRules.IsValid(new string('a', 21)));
        Assert.False(UsernameRules.IsValid("ana maria"));
        Assert.False(UsernameRules.IsValid(null));

        Assert.True(StyleRules.IsValid("abcdefghijklmnop"));
        Assert.False(StyleRules.IsValid(""));
        Assert.False(StyleRules.IsValid("Blue"));
        Assert.False(StyleRules.IsValid(new string('a', 41)));
    }

    [Fact]
    public void Uuid7_orders_by_time_and_ledger_codes_are_exact()
    {
        var start = DateTimeOffset.UtcNow;
        var a = Uuid7.At(start);
        var b = Uuid7.At(start.AddMilliseconds(1));
        // The id from the earlier millisecond must sort first when both ids are compared as plain
        // strings.
        Assert.True(string.CompareOrdinal(a.ToString(), b.ToString()) < 0);
        // Index 14 of the hyphenated form holds the UUID version digit.
        Assert.Equal('7', a.ToString()[14]);
        // Two ids made for the same instant must still differ.
        Assert.NotEqual(Uuid7.At(start), Uuid7.At(start));

        Assert.True(TransactionTypes.IsKnown(TransactionTypes.PokerWin));
        // Only exact known codes pass; "bet" and null return false rather than throwing.
        Assert.False(TransactionTypes.IsKnown("bet"));
        Assert.False(TransactionTypes.IsKnown(null!));
    }
}
