/*
 * Builds the client's runtime settings: the API base URL is read through
 * CommandLine.GetOrEnvironment with the -apiUrl option and the CASINO_API_URL variable, and a null
 * result falls back to DefaultApiUrl.
 */
using Casino.Common;

namespace Casino.Client
{
    /// <summary>
    /// Runtime configuration for the client. The build must never depend on a developer's PC.
    /// </summary>
    public sealed class ClientConfig
    {
        public const string DefaultApiUrl = "https://casino.example";

        public ClientConfig()
        {
        }

        public string ApiBaseUrl { get; private set; } = DefaultApiUrl;

        public static ClientConfig Load()
        {
            string value = CommandLine.GetOrEnvironment("-apiUrl", "CASINO_API_URL");
            return new ClientConfig
            {
                ApiBaseUrl = value == null ? DefaultApiUrl : value.TrimEnd('/'),
            };
        }
    }
}
