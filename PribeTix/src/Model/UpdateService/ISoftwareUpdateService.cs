/*
 * Declares three lookups, by app key or by edition, version, build and extension, each returning
 * an info object.
 */
namespace PribeTix.Model.UpdateService
{
    public interface ISoftwareUpdateService
    {
        LatestVersionInfo GetLatestVersionInfo(string appKey);
        RestrictedVersionInfo GetRestrictedVersionInfo(string appKey, string bnrs);
        OperabilityInfo GetOperabilityInfo(string edition, string version, string build, string extension);
    }
}
