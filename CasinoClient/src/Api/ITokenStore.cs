/*
 * Defines the three operations ApiClient needs to keep one refresh token between runs.
 */
namespace Casino.Client.Api
{
    /// <summary>
    /// Persistence for the refresh token, the one credential that must survive restarts.
    /// </summary>
    /// <remarks>
    /// Only the refresh token is stored — never the access token (minutes-lived, see
    /// <c>docs/auth-backend.md</c>, section 12).
    ///
    /// Implementations: in-memory (tests, default) and <c>PlayerPrefsTokenStore</c>.
    /// </remarks>
    public interface ITokenStore
    {
        /// <returns>The stored refresh token, or <c>null</c> when nothing is stored.</returns>
        string Load();

        /// <summary>
        /// Replaces any earlier token.
        /// </summary>
        void Save(string refreshToken);

        /// <summary>
        /// After this, Load returns null.
        /// </summary>
        void Clear();
    }
}
