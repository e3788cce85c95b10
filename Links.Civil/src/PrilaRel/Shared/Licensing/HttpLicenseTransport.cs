/*
 * Sends a licence request to the server as JSON and reads the reply as a LicenseResponse.
 * PostAsync reads the server address from the environment on every call, serializes the request by
 * its runtime type's data contract, posts it to path resolved against that address and
 * deserializes the body whatever the status code. A missing address gives NoServerMessage; every
 * failure after that, including a timeout or a body that does not read as a LicenseResponse,
 * becomes a LicenseException with UnreachableMessage.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;

namespace PrilaRel.Shared.Licensing
{
    /// <summary>
    /// JSON через HTTP POST к серверу лицензий. The server's address comes from the environment
    /// variable PRILAREL_LICENSE_SERVER; a refusal's JSON answer is read whatever the HTTP status.
    /// </summary>
    internal sealed class HttpLicenseTransport : ILicenseTransport
    {
        public const string ServerVariable = "PRILAREL_LICENSE_SERVER";
        public const string NoServerMessage = "Сервер лицензий не задан (переменная окружения " + ServerVariable + ").";
        public const string UnreachableMessage = "Сервер лицензий недоступен. Проверьте подключение и повторите попытку.";

        /// <summary>
        /// One client is shared by all calls; a request running past 20 seconds throws and so ends
        /// as UnreachableMessage.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        public async Task<LicenseResponse> PostAsync(string path, object request)
        {
            string server = Environment.GetEnvironmentVariable(ServerVariable);
            if (string.IsNullOrWhiteSpace(server)) throw new LicenseException(NoServerMessage);
            var json = new MemoryStream();
            new DataContractJsonSerializer(request.GetType()).WriteObject(json, request);
            try
            {
                var content = new ByteArrayContent(json.ToArray());
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                // Forcing one trailing slash makes the server a base directory: a value ending in
                // /api keeps /api when a relative path is appended, while without the slash Uri
                // would replace that last segment.
                using (HttpResponseMessage answer = await Client.PostAsync(new Uri(new Uri(server.TrimEnd('/') + "/"), path), content).ConfigureAwait(false))
                using (Stream body = await answer.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    return (LicenseResponse)new DataContractJsonSerializer(typeof(LicenseResponse)).ReadObject(body);
            }
            catch (Exception)
            {
                throw new LicenseException(UnreachableMessage);
            }
        }
    }
}
