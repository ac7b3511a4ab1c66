/*
 * Checks a username by its length and by looking up each character in a fixed list of ASCII
 * letters, digits and underscore.
 */
namespace Casino.Shared;

/// <summary>
/// The single validation rule for a username: 3–20 characters drawn from English letters, digits,
/// and underscore.
/// </summary>
public static class UsernameRules
{
    public const int MinLength = 3;
    public const int MaxLength = 20;
    public const string AllowedCharacters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789_";

    public static bool IsValid(string? username)
    {
        // Length is counted in UTF-16 characters. For example, "ab" fails at 2 < 3, and a
        // 21-character name fails at 21 > 20.
        if (username is null || username.Length < MinLength || username.Length > MaxLength) return false;
        foreach (var c in username)
            if (AllowedCharacters.IndexOf(c) < 0) return false;
        return true;
    }
}
