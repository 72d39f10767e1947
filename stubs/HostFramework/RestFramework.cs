// Stand-in for the host's Torritix.SupportAssist.Client.RestFramework, written from the plug-in's calls:
// a REST client over real HTTP that reports the service's error code.
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Utilities;

namespace Torritix.SupportAssist.Client.RestFramework
{
    public interface IRestClient
    {
        T? GetResponse<T>(string url, Dictionary<string, string> headers, Dictionary<string, string> commonHeaders, out string errorCode);

        TResponse? PerformAction<TRequest, TResponse>(EHttpRestVerb verb, string url, Dictionary<string, string> headers, TRequest body,
            Dictionary<string, string> commonHeaders, out string errorCode);
    }

    public static class RestClientServiceCollectionExtensions
    {
        public static IServiceCollection AddRestClient(this IServiceCollection services) => services.AddSingleton<IRestClient, RestClient>();
    }

    public class RestClient : IRestClient
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

        // An error body is returned only when every member it holds is one of the answer type's (an ErrorCode, say).
        private static readonly JsonSerializerOptions ErrorBodyOptions =
            new(JsonSerializerOptionsUtility.JsonSerializeEncoderOptions()) { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };

        public T? GetResponse<T>(string url, Dictionary<string, string> headers, Dictionary<string, string> commonHeaders, out string errorCode) =>
            Send<T>(new HttpRequestMessage(HttpMethod.Get, url), headers, commonHeaders, out errorCode);

        public TResponse? PerformAction<TRequest, TResponse>(EHttpRestVerb verb, string url, Dictionary<string, string> headers, TRequest body,
            Dictionary<string, string> commonHeaders, out string errorCode)
        {
            var request = new HttpRequestMessage(new HttpMethod(verb.ToString().ToUpperInvariant()), url)
            {
                Content = new StringContent(JsonSerializer.Serialize(body, JsonSerializerOptionsUtility.JsonSerializeEncoderOptions()), Encoding.UTF8, "application/json")
            };
            return Send<TResponse>(request, headers, commonHeaders, out errorCode);
        }

        private static T? Send<T>(HttpRequestMessage request, Dictionary<string, string> headers, Dictionary<string, string> commonHeaders, out string errorCode)
        {
            foreach (var header in (headers ?? new()).Concat(commonHeaders ?? new()).Where(h => h.Value != null))
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            HttpResponseMessage response;
            string text;
            try
            {
                response = Http.Send(request);
                text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                errorCode = "UNKNOWN";
                return default;
            }
            errorCode = response.IsSuccessStatusCode ? string.Empty : ReadErrorCode(text) ?? ((int)response.StatusCode).ToString();
            try
            {
                return string.IsNullOrWhiteSpace(text) ? default
                    : JsonSerializer.Deserialize<T>(text, response.IsSuccessStatusCode ? JsonSerializerOptionsUtility.JsonSerializeEncoderOptions() : ErrorBodyOptions);
            }
            catch (JsonException)
            {
                return default;
            }
        }

        private static string? ReadErrorCode(string text)
        {
            try
            {
                using var document = JsonDocument.Parse(text);
                return document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty("ErrorCode", out var code) && code.ValueKind == JsonValueKind.String
                    ? code.GetString() : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
