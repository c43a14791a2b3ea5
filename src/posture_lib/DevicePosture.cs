/*
 * Posts the OSQuery results it was built with to the posture response endpoint saved in the config
 * file. The results go as one form field holding their JSON, with the stored access token as
 * Bearer authorization. A missing endpoint or token, or a refused request, is only logged and the
 * method returns normally.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using tray;
using tray.Commands;

namespace posture_lib
{
    /// <summary>
    /// Hands the OSQuery results that the service gathered to the posture response endpoint.
    /// </summary>
    public class DevicePosture
    {
        /// <summary>
        /// Stored as object: the dynamic argument is only serialized, never accessed member by
        /// member.
        /// </summary>
        private readonly object _osQueryResults;

        public DevicePosture(dynamic osQueryResults)
        {
            _osQueryResults = osQueryResults;
        }

        public async Task PostOSQueryResponseData()
        {
            // Each ?. chain gives null when the config, origin or token store is missing, and a
            // null value counts as missing in the check below.
            string endpoint = App.netCloudClientJson?.accountsOrigin?.posture_response_endpoint;
            string accessToken = App.tokenStore?.GetAccessToken();
            if (string.IsNullOrEmpty(endpoint) || string.IsNullOrEmpty(accessToken))
            {
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.WARN, "No posture response endpoint or access token, OSQuery results not sent.");
                return;
            }

            // The response is disposed when the block ends, on both the failure and the success
            // path.
            using (HttpResponseMessage response = await App.httpClientManager.PostFormAsync(
                endpoint,
                new Dictionary<string, string> { { "osquery_results", JsonConvert.SerializeObject(_osQueryResults) } },
                new Dictionary<string, string> { { "Authorization", "Bearer " + accessToken } }).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    TrayCommands.trayLogger(TrayCommands.LOGLEVEL.ERROR, $"Posting OSQuery results failed: {response.StatusCode}");
                    return;
                }
                TrayCommands.trayLogger(TrayCommands.LOGLEVEL.NOTICE, "OSQuery results posted.");
            }
        }
    }
}
