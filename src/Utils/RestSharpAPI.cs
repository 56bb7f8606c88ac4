/*
 * Sends one request carrying a bearer token and returns the raw response body as a string, with
 * every failure reduced to an empty string.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Serialization;
using RestSharp.Serializers;
using softoken_signing.IVAN;
using System;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace softoken_signing.Utils
{
    public class RestSharpAPI
    {
        /// <summary>
        /// Returns the response text only for a 200 OK with content present. Any other status, and
        /// any exception, gives string.Empty; exceptions are also logged through ErrorLog to
        /// IvanSign.fileLog.
        /// </summary>
        public static string CallAPIUsingRestSharp(string uri, string resource, String token, string path, Method method = Method.POST)
        {
            string result;
            try
            {
                if (uri.Contains("portal.filing.example"))
                {
                    uri = "https://portal.filing.example/";
                }
                var client = new RestClient(new Uri(uri));
                var request = new RestRequest(resource, method, DataFormat.Xml);
                request.AddHeader("Authorization", "Bearer " + token);
                // path is sent as a parameter named duongDan, not as part of the URL path.
                request.AddParameter("duongDan", path);
                if (uri.Contains("https"))
                {
                    // The setting is process-wide and changes only when uri contains "https" anywhere in it.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;
                }
                // Only the raw Content is used; the typed Data result is ignored.
                var response = client.Execute<object>(request);
                if (response.Content != null && response.StatusCode == HttpStatusCode.OK)
                {
                    result = response.Content;
                }
                else
                {
                    result = string.Empty;
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteToErrorLog(IvanSign.fileLog, ex.Message, ex.StackTrace, "Loi ");
                result = string.Empty;
            }
            return result;
        }
    }
}
