/*
 * Defines how failed API calls are reported and how request and reply bodies become JSON and back.
 * ApiException carries the HTTP status and a short machine-readable code alongside the message.
 * ApiJson holds the shared serializer settings, and TryReadProblem pulls the code and detail out
 * of an error body so callers can build such an exception.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Casino.Common.Http
{
    /// <summary>
    /// A failed API call. <see cref="Status"/> is 0 when the request never reached a server
    /// (no network, DNS failure, timeout) — such calls are worth retrying.
    /// </summary>
    public sealed class ApiException : Exception
    {
        public ApiException(int status, string code, string message)
            : base(message)
        {
            Status = status;
            Code = code;
        }

        public int Status { get; }
        public string Code { get; }
        /// <summary>
        /// Network failures are recognized by their code rather than by Status; ApiResponseReader
        /// pairs this code with status 0.
        /// </summary>
        public bool IsNetworkError => Code == ClientErrorCodes.Network;
    }

    /// <summary>The JSON conventions every API exchange uses.</summary>
    public static class ApiJson
    {
        /// <summary>
        /// camelCase names in both directions, dates parsed as DateTimeOffset so their offsets
        /// survive, and unknown fields ignored so extra fields in a reply don't fail
        /// deserialization.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new()
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            DateParseHandling = DateParseHandling.DateTimeOffset,
            NullValueHandling = NullValueHandling.Include,
            MissingMemberHandling = MissingMemberHandling.Ignore,
        };

        public static string Serialize(object value) => JsonConvert.SerializeObject(value, Settings);

        public static T Deserialize<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);

        /// <summary>Reads the server's error document, if the body is one.</summary>
        public static bool TryReadProblem(string body, out string code, out string detail)
        {
            code = null;
            detail = null;
            if (string.IsNullOrWhiteSpace(body))
            {
                return false;
            }

            try
            {
                if (JToken.Parse(body) is not JObject document)
                {
                    return false;
                }

                code = (string)document["code"];
                // detail falls back to title: {"title":"Not Found"} gives code null, detail "Not
                // Found" and true, while a JSON array or plain string returns false.
                detail = (string)document["detail"] ?? (string)document["title"];
                return code != null || detail != null;
            }
            catch (JsonException)
            {
                return false;
            }
        }
    }
}
