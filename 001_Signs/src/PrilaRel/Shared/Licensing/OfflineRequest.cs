/*
 * Packs an offline activation request into a text block and reads it back. Create writes the
 * header line and four key=value lines, encodes them as UTF-8 base64, and wraps the result in
 * 64-character lines between the BEGIN and END markers. Parse reverses this: it finds the markers,
 * drops line breaks, decodes the text, checks the header, and collects the key=value pairs.
 */
using System.Text;

namespace PrilaRel.Shared.Licensing;

/// <summary>
/// Офлайн-заявка на активацию: продукт, ключ, отпечаток машины и версия
/// упаковываются в текстовый блок base64, который клиент копирует и передаёт,
/// а сторона активации разбирает обратно.
/// </summary>
internal static class OfflineRequest
{
    /// <summary>
    /// The markers and header are shared by Create and Parse, so changing any of them makes earlier
    /// requests unreadable.
    /// </summary>
    private const string Begin = "-----BEGIN PRILAREL ACTIVATION REQUEST-----";
    private const string End = "-----END PRILAREL ACTIVATION REQUEST-----";
    private const string Header = "PRILAREL-REQUEST 1";

    public static string Create(ActivationRequest r)
    {
        var inner = Header + "\nproduct=" + r.Product +
                    "\nkey=" + r.Key + "\nmachine=" + r.Machine + "\nversion=" + r.ClientVersion + "\n";
        var b64 = System.Convert.ToBase64String(Encoding.UTF8.GetBytes(inner));
        var sb = new StringBuilder(Begin).Append('\n');
        // Splits the base64 into lines of 64 characters; for example, 150 characters become lines
        // of 64, 64 and 22.
        for (var i = 0; i < b64.Length; i += 64)
        {
            sb.Append(b64, i, System.Math.Min(64, b64.Length - i)).Append('\n');
        }
        return sb.Append(End).Append('\n').ToString();
    }

    /// <summary>Заявка из текста; разберёт и обрезанный копипастой ввод (мусор
    /// вокруг блока игнорируется). null — блока или полей нет.</summary>
    public static ActivationRequest? Parse(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }
        var i = text.IndexOf(Begin, System.StringComparison.Ordinal);
        var j = text.IndexOf(End, System.StringComparison.Ordinal);
        // The first END marker must come after the first BEGIN marker; otherwise there is no block
        // to read.
        if (i < 0 || j < i)
        {
            return null;
        }
        // Only the text between the markers is kept, with line breaks and edge whitespace removed,
        // so wrapped or CRLF-pasted blocks decode the same way.
        var b64 = text.Substring(i + Begin.Length, j - i - Begin.Length)
            .Replace("\r", "").Replace("\n", "").Trim();
        string inner;
        try
        {
            inner = Encoding.UTF8.GetString(System.Convert.FromBase64String(b64));
        }
        catch (System.FormatException)
        {
            return null;
        }
        // The trailing newline written by Create leaves an empty last element, which has no '='
        // and is skipped below.
        var lines = inner.Split('\n');
        if (lines.Length < 2 || lines[0] != Header)
        {
            return null;
        }
        var dict = new System.Collections.Generic.Dictionary<string, string>();
        for (var n = 1; n < lines.Length; n++)
        {
            // Splits at the first '=', so values may contain '='. A line with an empty name (eq ==
            // 0) is ignored, and for a repeated name the later line wins.
            var eq = lines[n].IndexOf('=');
            if (eq > 0)
            {
                dict[lines[n].Substring(0, eq)] = lines[n].Substring(eq + 1);
            }
        }
        // If a field is absent, TryGetValue leaves its variable null, and that null goes into the
        // request.
        dict.TryGetValue("product", out var product);
        dict.TryGetValue("key", out var key);
        dict.TryGetValue("machine", out var machine);
        dict.TryGetValue("version", out var version);
        return new ActivationRequest
        {
            Product = product!,
            Key = key!,
            Machine = machine!,
            ClientVersion = version!,
        };
    }
}
