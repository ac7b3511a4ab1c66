/*
 * Holds the shortest password length, 8 characters, shared by client and server.
 */
namespace Casino.Shared;

public static class PasswordRules
{
    public const int MinLength = 8;
}
