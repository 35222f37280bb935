using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace PrilaRel.Shared.Licensing
{
    /// <summary>Posts requests as JSON to the licence server named by the ServerVariable environment variable.</summary>
    internal sealed class HttpLicenseTransport : ILicenseTransport
    {
        public const string ServerVariable = "PRILAREL_LICENSE_SERVER";
        private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(20) };
        private readonly string? _server;

        public HttpLicenseTransport() : this(Environment.GetEnvironmentVariable(ServerVariable)) { }

        internal HttpLicenseTransport(string? server) => _server = server;

        public async Task<LicenseResponse> PostAsync(string path, object request)
        {
            if (string.IsNullOrWhiteSpace(_server))
                return LicenseResponse.Failed($"Сервер лицензий не настроен: задайте его адрес в переменной среды {ServerVariable}.");
            // Without a trailing slash the base's last segment would be replaced by the path.
            string server = _server.Trim();
            if (!Uri.TryCreate(server.EndsWith('/') ? server : server + "/", UriKind.Absolute, out var baseUri))
                return LicenseResponse.Failed($"Адрес сервера лицензий в {ServerVariable} задан неверно: {server}");
            try
            {
                // Refusals come with an error status and a JSON body, so the body is read whatever the status.
                using var answer = await Client.PostAsJsonAsync(new Uri(baseUri, path), request);
                return await answer.Content.ReadFromJsonAsync<LicenseResponse>()
                    ?? LicenseResponse.Failed($"Сервер лицензий вернул пустой ответ (код {(int)answer.StatusCode}).");
            }
            catch (Exception ex)
            {
                return LicenseResponse.Failed("Сервер лицензий недоступен или ответил неверно: " + ex.Message);
            }
        }
    }
}
