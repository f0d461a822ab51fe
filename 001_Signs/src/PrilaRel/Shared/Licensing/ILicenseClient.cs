using System.Net.Http;
using System.Threading.Tasks;

namespace PrilaRel.Shared.Licensing;

/// <summary>Состояния лицензии.</summary>
internal enum LicenseState { NotActivated, Trial, TrialExpired, Licensed, Invalid }

/// <summary>Вид лицензии: полная или пробная.</summary>
internal enum LicenseKind { Full, Trial }

internal interface ILicenseClient
{
    Task<LicenseResponse> PostAsync(string path, object request);
}

/// <summary>Пути запросов к лицензионному серверу и длительность пробного периода в днях.</summary>
internal static class LicenseApi
{
    public const string ActivatePath = "api/v1/activate", TrialPath = "api/v1/trial";
    public const int TrialDays = 3;
}
