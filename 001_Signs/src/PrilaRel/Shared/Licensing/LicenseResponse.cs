namespace PrilaRel.Shared.Licensing;

/// <summary>Ответ лицензионного сервера: выдана ли лицензия, её вид и срок, текст отказа.</summary>
internal sealed class LicenseResponse
{
    public bool Granted { get; set; }
    public LicenseKind Kind { get; set; }
    public DateTime? Expires { get; set; }
    public string? Message { get; set; }

    public static LicenseResponse Refused(string message) => new() { Message = message };
}
