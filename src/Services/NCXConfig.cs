/*
 * Holds settings read from JSON through Newtonsoft.Json, with each property bound to the JSON key
 * given in its JsonProperty attribute. IsValid checks the two values the rest of the settings
 * depend on. ToString builds indented, JSON-shaped text by hand for display and shortens the token
 * through MaskToken. ToJson serializes the whole object compactly with the same key names.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace tray.Services
{
    public class NCXConfig
    {
        [JsonProperty("public_key")] public string public_key { get; set; }
        [JsonProperty("ncxsg_ip")]   public string ncxsg_ip   { get; set; }
        [JsonProperty("ncx_token")]    public string ncx_token    { get; set; }
        [JsonProperty("auth_host")]    public string auth_host    { get; set; }
        [JsonProperty("split_routes")] public string[] split_routes { get; set; }
        [JsonProperty("fips_mode")] public bool fips_mode { get; set; }
        [JsonProperty("ncxdns_ip")] public string ncxdns_ip { get; set; }
        [JsonProperty("ncxsg_ha")] public string[] ncxsg_ha { get; set; }
        [JsonProperty("posture_queries")] public Dictionary<string, string> posture_queries { get; set; }
        [JsonProperty("persistence_enabled")] public bool persistence_enabled { get; set; }
        /// <summary>
        /// NullValueHandling.Ignore applies to this property and tray_user_sid: a null value is
        /// left out of ToJson output, and a JSON null is skipped when reading, so the property
        /// keeps its current value.
        /// </summary>
        [JsonProperty("service_gateways", NullValueHandling = NullValueHandling.Ignore)] public List<App.ServiceGateway> service_gateways { get; set; }
        [JsonProperty("tray_user_sid", NullValueHandling = NullValueHandling.Ignore)] public string tray_user_sid { get; set; }

        public bool IsValid()
        {
            // Only these two strings are checked. Null routes, gateways or queries, or an empty
            // token, still give true.
            return !string.IsNullOrEmpty(public_key) && !string.IsNullOrEmpty(ncxsg_ip);
        }

        /// <summary>
        /// A null or empty token gives "". A token of 20 characters or fewer comes back whole. A
        /// 50-character token gives characters 30 through 49.
        /// </summary>
        private static string MaskToken(string token)
        {
            if (string.IsNullOrEmpty(token))
                return "";
            
            // Show only the last 20 characters of the token
            if (token.Length > 20)
                return token.Substring(token.Length - 20);
            return token;
        }

        /// <summary>
        /// Fields are written in a fixed order. Null strings become "", and booleans are written as
        /// lowercase true or false. service_gateways is not written.
        /// </summary>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("{\n");
            sb.AppendFormat("  \"public_key\": \"{0}\",\n", public_key ?? "");
            sb.AppendFormat("  \"ncxsg_ip\": \"{0}\",\n", ncxsg_ip ?? "");
            // The literal "..." always comes before the masked value, so an empty token shows as
            // "...".
            sb.AppendFormat("  \"ncx_token\": \"...{0}\",\n", MaskToken(ncx_token));
            sb.AppendFormat("  \"auth_host\": \"{0}\",\n", auth_host ?? "");
            sb.AppendFormat("  \"fips_mode\": {0},\n", fips_mode ? "true" : "false");
            sb.AppendFormat("  \"ncxdns_ip\": \"{0}\",\n", ncxdns_ip ?? "");
            sb.AppendFormat("  \"persistence_enabled\": {0},\n", persistence_enabled ? "true" : "false");
            
            sb.Append("  \"split_routes\": [");
            // A null array and an empty array both print as []. For example, {"a","b"} prints as
            // ["a", "b"], with a separator only between items.
            if (split_routes != null && split_routes.Length > 0)
            {
                for (int i = 0; i < split_routes.Length; i++)
                {
                    sb.AppendFormat("\"{0}\"", split_routes[i]);
                    if (i < split_routes.Length - 1) sb.Append(", ");
                }
            }
            sb.Append("],\n");

            sb.Append("  \"ncxsg_ha\": [");
            if (ncxsg_ha != null && ncxsg_ha.Length > 0)
            {
                for (int i = 0; i < ncxsg_ha.Length; i++)
                {
                    sb.AppendFormat("\"{0}\"", ncxsg_ha[i]);
                    if (i < ncxsg_ha.Length - 1) sb.Append(", ");
                }
            }
            sb.Append("],\n");

            sb.Append("  \"posture_queries\": {");
            if (posture_queries != null && posture_queries.Count > 0)
            {
                // foreach gives no index, so i counts entries and leaves the comma off the last
                // one. An empty or null dictionary prints as {}.
                int i = 0;
                foreach (var kv in posture_queries)
                {
                    sb.AppendFormat("\n    \"{0}\": \"{1}\"", kv.Key, kv.Value);
                    if (i < posture_queries.Count - 1) sb.Append(",");
                    i++;
                }
                sb.Append("\n  ");
            }
            sb.Append("},\n");
            
            // This is the last field, so it has no trailing comma before the closing brace.
            sb.AppendFormat("  \"tray_user_sid\": \"{0}\"\n", tray_user_sid ?? "");
            sb.Append("}");
            
            return sb.ToString();
        }

        public string ToJson()
        {
            // Unlike ToString, this writes ncx_token in full and includes service_gateways
            // whenever it is not null.
            return JsonConvert.SerializeObject(this, Formatting.None);
        }
    }
}
