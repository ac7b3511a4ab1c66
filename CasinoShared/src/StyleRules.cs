/*
 * Checks a player's style string: null, empty or longer than 40 characters fails, and every
 * character must be a plain ASCII lower-case letter.
 */
namespace Casino.Shared;

/// <summary>
/// The validation rule for a player's style: at most <see cref="MaxLength"/> characters,
/// each one of the 26 lower-case English letters.
/// </summary>
public static class StyleRules
{
    public const int MaxLength = 40;

    public static bool IsValid(string? style)
    {
        if (string.IsNullOrEmpty(style) || style.Length > MaxLength) return false;
        // The range test rejects capitals, digits, spaces and accented letters, so "Blue" fails at
        // 'B' and "café" fails at 'é'.
        foreach (var c in style)
            if (c is not (>= 'a' and <= 'z'))
                return false;
        return true;
    }
}
