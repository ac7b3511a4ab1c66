/*
 * Carries account traffic. Register and login send a username and password, refresh trades a
 * refresh token, and AuthResponse returns both tokens with their expiry times. MeResponse reads a
 * profile with its balance, and StyleRequest sets the style.
 */
using System;

namespace Casino.Shared.Contracts;

public class RegisterRequest
{
    /// <summary>
    /// UsernameRules.IsValid rejects the empty default, so an omitted username fails on length.
    /// </summary>
    public string Username { get; set; } = "";
    /// <summary>
    /// PasswordRules.MinLength is 8, so the empty default is too short.
    /// </summary>
    public string Password { get; set; } = "";
}

public class LoginRequest
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
}

public class RefreshRequest
{
    public string RefreshToken { get; set; } = "";
}

public class AuthResponse
{
    public Guid UserId { get; set; }
    public string Username { get; set; } = "";
    public string AccessToken { get; set; } = "";
    public DateTimeOffset AccessTokenExpiresAt { get; set; }
    public string RefreshToken { get; set; } = "";
    public DateTimeOffset RefreshTokenExpiresAt { get; set; }
}

public class MeResponse
{
    public Guid UserId { get; set; }
    public string Username { get; set; } = "";
    public string Style { get; set; } = "";
    public long Balance { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

public class StyleRequest
{
    /// <summary>
    /// StyleRules.IsValid rejects the empty default, so an omitted style fails that check.
    /// </summary>
    public string Style { get; set; } = "";
}
