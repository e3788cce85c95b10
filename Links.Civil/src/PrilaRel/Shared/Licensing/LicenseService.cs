/*
 * Declares the licence vocabulary shared by callers: the states and kinds a licence can have, a
 * transport that posts a request object to a path and returns a LicenseResponse, and the request
 * paths with the trial length. No behaviour lives here.
 */
using System.Threading.Tasks;

namespace PrilaRel.Shared.Licensing
{
    /// <summary>Состояние лицензии.</summary>
    internal enum LicenseState
    {
        NotActivated,
        Trial,
        TrialExpired,
        Licensed,
        Invalid
    }

    /// <summary>Транспорт запроса.</summary>
    internal interface ILicenseTransport
    {
        Task<LicenseResponse> PostAsync(string path, object request);
    }

    internal static class LicenseApi
    {
        public const string ActivatePath = "api/v1/activate";
        public const string TrialPath = "api/v1/trial";
        public const int TrialDays = 3;
    }

    internal enum LicenseKind
    {
        Full,
        Trial
    }
}
