using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Sellevan.Selvilin.HomeAway.Pyng
{
    /// <summary>
    /// Reads the processor's REST API token from its configuration file, which holds JSON.
    /// </summary>
    public static class SystemConfigTokenReader
    {
        private const string TokenName = "RestAuthenticationToken";

        /// <summary>
        /// The stored <c>RestAuthenticationToken</c> value as it stands, or null when the
        /// configuration holds none or is not JSON.
        /// </summary>
        public static string TryRead(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return null;
            }

            try
            {
                var value = (JToken.Parse(content) as JObject)?[TokenName];
                return value == null || value.Type == JTokenType.Null ? null : value.ToString();
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// The token to send, or null when the stored value cannot go into a request header as it
        /// is: empty, or holding anything but printable ASCII without spaces.
        /// </summary>
        public static string TryReadToken(string content)
        {
            var value = TryRead(content);
            return string.IsNullOrEmpty(value) || value.Any(c => c < '!' || c > '~') ? null : value;
        }
    }
}
