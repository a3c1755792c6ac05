/*
 * Implements ISoftwareUpdateService without any network access, handing back preset objects so
 * code that checks for updates can run offline. The two version results come from settable
 * properties that a caller can replace before calling. The operability result is fixed. Every
 * argument passed to the three methods is ignored.
 */
namespace PribeTix.Model.UpdateService
{
    public class SoftwareUpdateServiceMock : ISoftwareUpdateService
    {
        /// <summary>
        /// Returned by reference on each call, so changes a caller makes to this object show up in
        /// later calls. Setting the property to null makes GetLatestVersionInfo return null.
        /// </summary>
        public LatestVersionInfo? LatestVersionInfo { get; set; } = new LatestVersionInfo()
        {
            Version = "4-9-1-29",
            ReadableVersion = "4.9A",
            UpdateSizeBytes = 100000,
            UpdateType = "optional",
            DownloadUri = "https://download.torderel.de/download/bedi/belegtransfer.exe",
            MustUpdateDate = "20.07.2023 11:04:41"
        };
        /// <summary>
        /// Null until something assigns it, so GetRestrictedVersionInfo returns null by default.
        /// </summary>
        public RestrictedVersionInfo? RestrictedVersionInfo { get; set; }

        public LatestVersionInfo? GetLatestVersionInfo(string appKey)
        {
            Logger.Details.Debug($"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            var latestVersionInfo = this.LatestVersionInfo;
            Logger.Details.Debug($"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT version={latestVersionInfo?.Version}");
            return latestVersionInfo;
        }
        public RestrictedVersionInfo? GetRestrictedVersionInfo(string appKey, string bnrs)
        {
            Logger.Details.Debug($"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            var restrictedVersionInfo = this.RestrictedVersionInfo;
            Logger.Details.Debug($"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT version={restrictedVersionInfo?.Version}");
            return restrictedVersionInfo;
        }

        /// <summary>
        /// Builds a new object on every call, and Evaluation is always CHECK_OS_CONDITIONAL, so
        /// callers only ever see the conditional path here.
        /// </summary>
        public OperabilityInfo? GetOperabilityInfo(string edition, string version, string build, string extension)
        {
            OperabilityInfo? operabilityInfo = null;
            Logger.Details.Debug($"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

            // Windows Server 2012 R2: KB4541338 , KB4497165 
            operabilityInfo = new OperabilityInfo()
            { 
                Condition = " KB4541338 , KB4497165 ",
                Details = "Windows Server 2012 R2 Standard =[versionIsSatisfied,buildIsSatisfied,extensionIsSatisfied]",
                Evaluation = OperabilityInfo.CHECK_OS_CONDITIONAL,
                Extension = null 
            };

            Logger.Details.Debug($"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT details={operabilityInfo?.Details}  evaluation={operabilityInfo?.Evaluation}");
            // Never null, unlike the HTTP implementation, which returns null on any failure.
            return operabilityInfo;
        }
    }

}
