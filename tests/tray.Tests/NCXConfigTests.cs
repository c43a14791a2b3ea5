/*
 * Tests NCXConfig's validity check and its two serialisations: ToString masks the token for
 * display, while ToJson keeps it whole.
 */
using Newtonsoft.Json.Linq;
using tray.Services;
using Xunit;

namespace tray.Tests
{
    public class NCXConfigTests
    {
        [Fact]
        public void ValidOnlyWithPublicKeyAndGatewayAddress()
        {
            Assert.True(new NCXConfig { public_key = "key", ncxsg_ip = "10.0.0.1" }.IsValid());
            Assert.False(new NCXConfig { public_key = "key", ncxsg_ip = "" }.IsValid());
            // Both public_key and ncxsg_ip must be non-empty; an empty address fails just like a
            // missing key.
            Assert.False(new NCXConfig { ncxsg_ip = "10.0.0.1" }.IsValid());
        }

        [Fact]
        public void ToStringShowsOnlyTheLast20CharactersOfTheToken()
        {
            var config = new NCXConfig { ncx_token = "SECRETPART-0123456789abcdefghij" };

            string text = config.ToString();

            // The token is 31 characters, and ToString keeps only the last 20,
            // "0123456789abcdefghij", with "..." in front.
            Assert.Contains("\"ncx_token\": \"...0123456789abcdefghij\"", text);
            Assert.DoesNotContain("SECRETPART", text);
        }

        [Fact]
        public void ToJsonLeavesOutNullGatewaysButKeepsTheFullToken()
        {
            var config = new NCXConfig { public_key = "key", ncxsg_ip = "10.0.0.1", ncx_token = "SECRETPART-0123456789abcdefghij" };

            JObject json = JObject.Parse(config.ToJson());

            // Null gateways and tray_user_sid are left out, but ncxdns_ip is written even though
            // it was never set.
            Assert.False(json.ContainsKey("service_gateways"));
            Assert.False(json.ContainsKey("tray_user_sid"));
            Assert.Equal("SECRETPART-0123456789abcdefghij", (string)json["ncx_token"]);
            Assert.True(json.ContainsKey("ncxdns_ip"));
        }
    }
}
