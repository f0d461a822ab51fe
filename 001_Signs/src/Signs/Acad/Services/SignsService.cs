using PrilaRel.Shared.Licensing;

namespace Signs.Acad.Services;

/// <summary>Продукт и лицензия модуля знаков.</summary>
internal static class SignsService
{
    public const string Product = "signs";

    /// <summary>
    /// Uses major.minor.build of this assembly's version, which must be present.
    /// </summary>
    public static readonly ProductLicense License = new(Product,
        typeof(SignsService).Assembly.GetName().Version!.ToString(3), "в палитре «Знаки и разметка» (команда ZR)");

    public static void EnsureLicense()
    {
        // Throws UserException carrying the deny reason as a single line.
        if (!License.CanUse) throw new UserException(License.DenyReason());
    }
}

/// <summary>Ошибка, о которой пользователю сказано текстом и одной строкой — без полного отчета.</summary>
public sealed class UserException : System.Exception
{
    public UserException(string message) : base(message) { }
}
