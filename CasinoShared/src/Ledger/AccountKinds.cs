/*
 * Names the lower-case kinds a ledger account can be: a player's, the system account, the house,
 * and a pot such as the one poker legs pass through.
 */
namespace Casino.Shared.Ledger;

/// <summary>The kinds of ledger accounts.</summary>
public static class AccountKinds
{
    public const string User = "user";
    public const string System = "system";
    public const string House = "house";
    public const string Pot = "pot";
}
