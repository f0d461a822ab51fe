using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrilaRel.Shared.Licensing;

/// <summary>Клиент лицензионного сервера: JSON по HTTP; адрес сервера — переменная среды PRILAREL_LICENSE_URL.</summary>
internal sealed class LicenseClient : ILicenseClient
{
    private const string UrlVariable = "PRILAREL_LICENSE_URL";

    // camelCase names, enums as text: {"granted":false,"kind":"Trial","expires":null,"message":"..."}
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private static readonly HttpClient Http = new();

    public async Task<LicenseResponse> PostAsync(string path, object request)
    {
        var url = Environment.GetEnvironmentVariable(UrlVariable);
        if (string.IsNullOrWhiteSpace(url))
            return LicenseResponse.Refused($"Адрес сервера лицензий не задан (переменная среды {UrlVariable}).");
        try
        {
            // Sent whole with its length, as plain HTTP servers expect.
            var body = new StringContent(JsonSerializer.Serialize(request, Json), Encoding.UTF8, "application/json");
            using var r = await Http.PostAsync(url.TrimEnd('/') + "/" + path, body);
            // A refusal may come with any status code; its body is read all the same.
            return await r.Content.ReadFromJsonAsync<LicenseResponse>(Json) ?? throw new JsonException();
        }
        catch (JsonException)
        {
            return LicenseResponse.Refused("Сервер лицензий ответил не в ожидаемом формате.");
        }
        catch (Exception)
        {
            return LicenseResponse.Refused($"Не удалось связаться с сервером лицензий ({url}).");
        }
    }
}
