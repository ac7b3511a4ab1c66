/*
 * Keeps the refresh token in one field, so it is lost when the process ends and TryResumeAsync
 * finds nothing after a restart.
 */
namespace Casino.Client.Api
{
    /// <summary>
    /// In-memory <see cref="ITokenStore"/>. Default when no platform one is wired in.
    /// </summary>
    public sealed class MemoryTokenStore : ITokenStore
    {
        private string token;

        public string Load() => token;

        public void Save(string refreshToken) => token = refreshToken;

        public void Clear() => token = null;
    }
}
