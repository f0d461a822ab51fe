/*
 * Keeps one product's license on this machine as a JSON grant file in a PrilaRel folder under the
 * user's application data, with the file named after the product. The constructor computes a
 * machine fingerprint and loads the file. State and CanUse work only from the loaded grant and the
 * invalid flag. PostAsync rewrites the file after a server grant and then rereads it. A file
 * issued for another product or machine is reported as invalid rather than as missing.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PrilaRel.Shared.Licensing;

/// <summary>
/// Лицензия продукта на этой машине: последний ответ-разрешение сервера хранится в файле
/// в папке данных приложений пользователя; без него работа недоступна.
/// </summary>
internal sealed class ProductLicense
{
    private sealed record Grant(string Product, string Machine, LicenseKind Kind, DateTime? Expires);

    private readonly string _product, _version, _where, _machine, _file;
    private readonly ILicenseClient _client = new LicenseClient();
    private Grant? _grant;
    private bool _invalid;

    public ProductLicense(string product, string version, string where)
    {
        _product = product;
        _version = version;
        _where = where;
        // The machine fingerprint: a hash of the computer's name.
        _machine = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)))[..16];
        _file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PrilaRel", product + ".license.json");
        Refresh();
    }

    /// <summary>
    /// A trial grant with no expiry date compares against null, which is false, so it is reported
    /// as TrialExpired.
    /// </summary>
    public LicenseState State =>
        _grant == null ? (_invalid ? LicenseState.Invalid : LicenseState.NotActivated)
        : _grant.Kind == LicenseKind.Full ? LicenseState.Licensed
        : DateTime.UtcNow < _grant.Expires?.ToUniversalTime() ? LicenseState.Trial : LicenseState.TrialExpired;

    public bool CanUse => State is LicenseState.Licensed or LicenseState.Trial;

    public DateTime? Expires => _grant?.Expires;

    public string DenyReason()
    {
        var state = State switch
        {
            LicenseState.Licensed => "Лицензия действует",
            LicenseState.Trial => $"Пробный период до {Expires?.ToLocalTime():dd.MM.yyyy}",
            LicenseState.TrialExpired => $"Пробный период истёк {Expires?.ToLocalTime():dd.MM.yyyy}",
            LicenseState.Invalid => "Файл лицензии повреждён или выдан для другого компьютера или продукта",
            _ => "Лицензия не активирована",
        };
        return $"{state}. Активация — {_where}.";
    }

    public Task<LicenseResponse> ActivateAsync(string key) => PostAsync(LicenseApi.ActivatePath, key);

    public Task<LicenseResponse> StartTrialAsync() => PostAsync(LicenseApi.TrialPath, "");

    public string OfflineRequest(string key) => Licensing.OfflineRequest.Create(Request(key));

    /// <summary>Перечитывает сохранённый файл лицензии.</summary>
    public void Refresh()
    {
        _grant = null;
        _invalid = false;
        if (!File.Exists(_file)) return;
        try
        {
            _grant = JsonSerializer.Deserialize<Grant>(File.ReadAllText(_file), LicenseClient.Json);
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
        }
        // This test is also reached when the file could not be read or deserialised to null.
        // _grant is then null, so the first comparison is true without touching Machine, and an
        // existing but unreadable file counts as invalid. Exception types other than the three
        // caught ones propagate from Refresh, and so from the constructor.
        if (_grant?.Product != _product || _grant.Machine != _machine)
        {
            _grant = null;
            _invalid = true;
        }
    }

    private ActivationRequest Request(string key) =>
        new() { Product = _product, Key = key, Machine = _machine, ClientVersion = _version };

    private async Task<LicenseResponse> PostAsync(string path, string key)
    {
        var r = await _client.PostAsync(path, Request(key));
        // Only the server's grant is stored; a refusal leaves the file as it was.
        if (r.Granted)
        {
            // A trial granted without a date runs for LicenseApi.TrialDays.
            var expires = r.Expires ?? (r.Kind == LicenseKind.Trial ? DateTime.UtcNow.AddDays(LicenseApi.TrialDays) : null);
            // The folder is created on the first grant. A failure to write propagates to the
            // caller of ActivateAsync or StartTrialAsync.
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, JsonSerializer.Serialize(new Grant(_product, _machine, r.Kind, expires), LicenseClient.Json));
            Refresh();
        }
        return r;
    }
}
