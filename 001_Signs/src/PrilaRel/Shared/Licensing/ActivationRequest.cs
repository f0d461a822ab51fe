namespace PrilaRel.Shared.Licensing;

/// <summary>Запрос активации: продукт, ключ, отпечаток машины и версия клиента.</summary>
internal sealed class ActivationRequest
{
    public string Product { get; set; } = "";
    public string Key { get; set; } = "";
    public string Machine { get; set; } = "";
    public string ClientVersion { get; set; } = "";
}
