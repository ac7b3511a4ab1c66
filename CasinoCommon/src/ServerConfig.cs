/*
 * Builds the dedicated server's settings the way ClientConfig builds the client's: each value is
 * read through CommandLine.GetOrEnvironment, with a default when neither is given.
 */
namespace Casino.Common
{
    /// <summary>
    /// Runtime configuration for the dedicated server: where the game service is, the key it
    /// expects, and where to listen for players.
    /// </summary>
    public sealed class ServerConfig
    {
        public const string DefaultApiUrl = "http://127.0.0.1:5080";
        public const ushort DefaultPort = 7777;

        public string ApiBaseUrl { get; private set; } = DefaultApiUrl;
        public string ServiceKey { get; private set; } = "";
        public string ListenAddress { get; private set; } = "127.0.0.1";
        public ushort Port { get; private set; } = DefaultPort;

        public static ServerConfig Load()
        {
            var port = CommandLine.GetOrEnvironment("-port", "CASINO_PORT");
            return new ServerConfig
            {
                ApiBaseUrl = (CommandLine.GetOrEnvironment("-apiUrl", "CASINO_API_URL") ?? DefaultApiUrl).TrimEnd('/'),
                ServiceKey = CommandLine.GetOrEnvironment("-serviceKey", "CASINO_SERVICE_KEY") ?? "",
                ListenAddress = CommandLine.GetOrEnvironment("-listen", "CASINO_LISTEN_ADDRESS") ?? "127.0.0.1",
                Port = ushort.TryParse(port, out var p) ? p : DefaultPort,
            };
        }
    }
}
