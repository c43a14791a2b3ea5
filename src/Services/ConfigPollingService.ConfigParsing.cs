/*
 * Turns a JSON config response into an NCXConfig. The public key and NCX IP are required, and
 * optional list fields get empty defaults when they are absent. Along the way it writes into
 * shared application state: the posture response endpoint, the service gateways, and release info
 * on NCXAuth. It may also run an update check that shows an update notice. It reads the current
 * Windows user's SID, then saves netCloudClientJson to file before returning.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System;
using Newtonsoft.Json;
using System.Net.Http;
using System.Security.Principal;

using tray.Controls;
using posture_lib;
using System.Windows;
using System.Timers;

namespace tray.Services
{
    public partial class ConfigPollingService : IConfigPollingService, IDisposable
    {
        /// <summary>
        /// Async only because the update check is awaited. Fields that are absent from the JSON
        /// keep the NCXConfig defaults unless a branch below sets an empty value.
        /// </summary>
        private async Task<NCXConfig> ParseConfigJson(string responseText, string ncxToken)
        {
            dynamic configData = JsonConvert.DeserializeObject(responseText);

            // Both fields must exist and render to non-empty text, otherwise it throws before any
            // shared state is touched.
            if (configData?.data?.attributes?.fpm_public_key == null || configData?.data?.attributes?.ncx_ip == null
                || string.IsNullOrEmpty(configData.data.attributes.fpm_public_key.ToString())
                || string.IsNullOrEmpty(configData.data.attributes.ncx_ip.ToString()))
            {
                throw new JsonException("Config has malformed data - missing required fields (fpm_public_key or ncx_ip)");
            }

            NCXConfig config = new NCXConfig();

            // Extract some common fields
            config.public_key = configData.data.attributes.fpm_public_key;
            config.ncxsg_ip = configData.data.attributes.ncx_ip;
            // Keeps only the host of the issuer URI, so any scheme, port and path are dropped.
            config.auth_host = new Uri(App.netCloudClientJson.accountsOrigin.issuer).Host;

            // An empty or null token leaves ncx_token at its default instead of overwriting it.
            if (!string.IsNullOrEmpty(ncxToken))
            {
                config.ncx_token = ncxToken;
            }

            if (configData.data.attributes.posture_config?.posture_queries != null)
            {
                config.posture_queries = new Dictionary<string, string>();
                // Update the configuration with posture queries
                foreach (var query in configData.data.attributes.posture_config.posture_queries)
                {
                    // Each query is a JSON property, so its name becomes the key. A null value
                    // becomes an empty string, and a property with an empty name is skipped.
                    string key = query.Name?.ToString() ?? "";
                    string value = query.Value?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(key))
                    {
                        config.posture_queries[key] = value;
                    }
                }
                // The endpoint is updated only when posture_queries is also present, because this
                // check is nested inside that branch.
                if (configData.data.attributes.posture_config.posture_response_url != null)
                {
                    App.netCloudClientJson.accountsOrigin.posture_response_endpoint = configData.data.attributes.posture_config.posture_response_url.ToString();
                }
            }
            else
            {
                // If key doesn't exist, ensure it's initialized anyway
                config.posture_queries = new Dictionary<string, string>();
            }

            if (configData?.data?.attributes?.split_routes != null)
            {
                config.split_routes = configData.data.attributes.split_routes.ToObject<string[]>();
            }
            else
            {
                // An absent split_routes gives an empty array, so callers can enumerate it without
                // a null check.
                config.split_routes = new string[] { };
            }

            if (configData?.data?.attributes?.fips_mode != null)
            {
                // The JSON value is cast straight to bool, and the field is left unchanged when it
                // is absent.
                config.fips_mode = (bool)configData.data.attributes.fips_mode;
            }

            if (configData?.data?.attributes?.persistence_enabled != null)
            {
                config.persistence_enabled = (bool)configData.data.attributes.persistence_enabled;
            }

            if (configData?.data?.attributes?.ncxdns_ip != null)
            {
                config.ncxdns_ip = configData.data.attributes.ncxdns_ip;
            }

            if (configData?.data?.attributes?.ncxsg_ha != null)
            {
                config.ncxsg_ha = configData.data.attributes.ncxsg_ha.ToObject<string[]>();
            }
            else
            {
                config.ncxsg_ha = new string[] { };
            }
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            SecurityIdentifier sid = identity.User;
            if (sid != null)
            {
                string sidValue = sid.Value;
                // Keeps only the text after the last dash, for example "S-1-5-21-111-222-333-1001"
                // gives "1001". With no dash, the whole SID is kept.
                int idx = sidValue.LastIndexOf('-');
                config.tray_user_sid = idx >= 0 ? sidValue.Substring(idx + 1) : sidValue;
            }

            if (configData?.data?.attributes?.current_version_info != null)
            {
                tray.Controls.NCXAuth.latestReleaseVersion = configData.data.attributes.current_version_info.latest_version;

                // Extract download_url from current_version_info
                tray.Controls.NCXAuth.downloadUrl = configData.data.attributes.current_version_info.download_url;
                // Version and download URL are set first, and newerClientAvailable is read only
                // after the awaited check. A null ncxAuth or authPage means no notice is shown.
                await new tray.Commands.UpdateCommand().CheckForUpdate();
                if (NCXAuth.newerClientAvailable)
                {
                    NCXAuth.ncxAuth?.authPage?.DisplayUpdate();
                }
            }

            if (configData?.data?.attributes?.service_gateways != null)
            {
                // The local list and config.service_gateways are separate lists holding the same
                // ServiceGateway objects. A missing ip or region becomes an empty string.
                List<App.ServiceGateway> gateways = new List<App.ServiceGateway>();
                config.service_gateways = new List<App.ServiceGateway>();
                
                foreach (var gateway in configData.data.attributes.service_gateways)
                {
                    string gateway_ip = gateway.gateway_ip?.ToString() ?? string.Empty;
                    string region = gateway.region?.ToString() ?? string.Empty;

                    App.ServiceGateway serviceGateway = new App.ServiceGateway(
                        gateway_ip,
                        region
                    );
                    gateways.Add(serviceGateway);
                    config.service_gateways.Add(serviceGateway);
                }
                for (int i = 0; i < gateways.Count; i++)
                {
                    // Each gateway is logged at ERROR level under code 903.
                    tray.Commands.TrayCommands.trayLogger(
                        tray.Commands.TrayCommands.LOGLEVEL.ERROR,
                        $"Region found: '{gateways[i].region ?? "N/A"}', with ncxsg_ip: {gateways[i].gateway_ip}",
                        903
                    );
                }
                // Replaces the app-wide gateway lists. When service_gateways is absent, the
                // previous app values stay.
                App.service_gateways = gateways;
                App.netCloudClientJson.serviceGateways = gateways;
            }

            // Persists the endpoint and gateways changed above. The earlier throw skips this save.
            App.netCloudClientJson.WriteToFile();

            return config;
        }
    }
}
