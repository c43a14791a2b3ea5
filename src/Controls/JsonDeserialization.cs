/*
 * Data shapes for the client's JSON settings file, read and written with Newtonsoft.Json, whose
 * property names are the JSON keys. NetCloudClientJson is the root object and holds the region,
 * the AccountsOrigin endpoints, the Tokens and the service gateways. WriteToFile saves the object
 * and then reloads App.netCloudClientJson from disk.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace tray.Controls
{
    public class NetCloudClientJson
    {
        public string region { get; set; }

        public string regionIP { get; set; }

        public AccountsOrigin accountsOrigin { get; set; }

        public Tokens tokens { get; set; }

        public List<App.ServiceGateway> serviceGateways { get; set; }

        public App.ServiceGateway connectedServiceGateway { get; set; }

        //Write this JSON Object to file
        public void WriteToFile()
        {
            string json = JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);

            //Create the new directory if it does not exist already
            string dir = Path.GetDirectoryName(App.netCloudClientJsonPath);

            // A bare file name gives an empty directory, so no folder is created and the file
            // lands in the working directory.
            if (!String.IsNullOrEmpty(dir))
            {
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
            }

            File.WriteAllText(App.netCloudClientJsonPath, json);
            // Parsing the file back replaces the app-wide object with a fresh copy of what was
            // written, not with this instance.
            App.netCloudClientJson = JsonConvert.DeserializeObject<tray.Controls.NetCloudClientJson>(File.ReadAllText(App.netCloudClientJsonPath));
        }
    }

    public class AccountsOrigin
    {
        public string issuer { get; set; }
        public string ztni { get; set; }
        public string token_endpoint { get; set; }
        public string authorization_endpoint { get; set; }
        public string nca_configs { get; set; }
        public string logout_endpoint { get; set; }
        public string posture_response_endpoint { get; set; }

        public override string ToString()
        {
            // Null fields are concatenated as empty text, so a partly filled object still prints
            // without error.
            return "Issuer: " + issuer + ", ZTNI: " + ztni + ", TokenEndpoint: " + token_endpoint +
                ", AuthEndpoint: " + authorization_endpoint + ", NCAConfigs: " + nca_configs + ", LogoutEndpoint: " + logout_endpoint + ", PostureEndpoint: " + posture_response_endpoint;
        }
    }

    public class Tokens
    {
        /// <summary>
        /// Newtonsoft.Json writes and reads byte arrays as base64 strings.
        /// </summary>
        public byte[] access_token { get; set; }

        public int expires_in { get; set; }

        public byte[] ncx_token { get; set; }

        public byte[] refresh_token { get; set; }

        public string token_type { get; set; }

        public Int64 saved_at { get; set; }
    }
}
