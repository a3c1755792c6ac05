/*
 * Queries the update service over HTTP for the latest version, a restricted version and the
 * operating-system requirements, each time with one synchronous GET whose base address comes from
 * AppSettings. All three methods follow the same path: build the URI, send through a fresh client
 * that bypasses the proxy, and deserialize the body only on a success status. A failing status, an
 * exception or a JSON body of null all return null, so callers cannot tell these cases apart. No
 * state is shared between calls apart from the settings read once in the constructor.
 */
using Microsoft.Extensions.Options;
using System;
using System.Net.Http;
using System.Text.Json;

namespace PribeTix.Model.UpdateService
{
    public class SoftwareUpdateService : ISoftwareUpdateService
    {
        private readonly AppSettings _appSettings;
        /// <summary>
        /// Sent as the appstage query value on both version queries, but not on the operability
        /// query.
        /// </summary>
        private const string appStage = "R";

        public SoftwareUpdateService(IOptions<AppSettings> appSettings)
        {
            _appSettings = appSettings.Value;
        }
        /// <summary>
        /// bnrs and appKey go into the URI as passed, and bnrs only as a query value. The result is
        /// null unless the service answers with a success status and a JSON body.
        /// </summary>
        public RestrictedVersionInfo? GetRestrictedVersionInfo(string appKey, string bnrs)
        {
            RestrictedVersionInfo? restrictedVersionInfo = null;
            string requestUriString = $"{_appSettings.UpdateServiceBaseAddress}/update-galdavik/v1/apps/{appKey}/restricted-version-info?appstage={appStage}&bnrs={bnrs}";
            try
            {
                Logger.Details.Debug($"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY appKey={appKey}");
                // Each call builds its own handler with UseProxy false, so requests go directly to
                // the service and ignore any system proxy setting.
                var httpClientHandler = new HttpClientHandler();
                httpClientHandler.UseProxy = false;
                // Disposing the client at the end of the block also disposes this handler, because
                // it was passed without disposeHandler set to false.
                using (HttpClient httpClient = new HttpClient(httpClientHandler))
                {
                    // If UpdateServiceBaseAddress is empty or not absolute, this constructor
                    // throws; the catch below turns that into a null result.
                    System.Uri uri = new Uri(requestUriString);
                    Logger.Details.Debug($"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=HttpClient.GetAsync uri={requestUriString}");
                    // Result blocks the calling thread until the reply arrives, and a network
                    // failure or timeout arrives as an AggregateException that the catch absorbs.
                    var response = httpClient.GetAsync(uri).Result;
                    Logger.Details.Debug($"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=HttpClient.GetAsync");
                    // A non-success status, such as 404, throws nothing and simply leaves the
                    // result null.
                    if (response.IsSuccessStatusCode)
                    {
                        var responseAsString = response.Content.ReadAsStringAsync().Result;
                        // Binding uses the JsonPropertyName attributes and is case-sensitive by
                        // default. Malformed JSON throws JsonException, which is caught, and a
                        // literal null body returns null.
                        restrictedVersionInfo = JsonSerializer.Deserialize<RestrictedVersionInfo>(responseAsString);
                    }
                }
                Logger.Details.Debug($"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT activated={restrictedVersionInfo?.Activated} version={restrictedVersionInfo?.Version}");
            }
            catch (Exception exc)
            {
                // Every exception is logged and swallowed, so the method never throws to its
                // caller.
                Logger.Details.Debug($"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE_EXCEPTION");
                Logger.Details.Error(exc, "Ignored Exception");
            }
            return restrictedVersionInfo;
        }
        /// <summary>
        /// Follows the same request, status check and null-on-failure path as
        /// GetRestrictedVersionInfo, but without bnrs and against the latest-version-info route.
        /// </summary>
        public LatestVersionInfo? GetLatestVersionInfo(string appKey)
        {
            LatestVersionInfo? latestVersionInfo = null;
            string requestUriString = $"{_appSettings.UpdateServiceBaseAddress}/update-galdavik/v1/apps/{appKey}/latest-version-info?appstage={appStage}";
            try
            {
                Logger.Details.Debug($"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY appKey={appKey}");
                var httpClientHandler = new HttpClientHandler();
                httpClientHandler.UseProxy = false;
                using (HttpClient httpClient = new HttpClient(httpClientHandler))
                {
                    System.Uri uri = new Uri(requestUriString);
                    Logger.Details.Debug($"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=HttpClient.GetAsync uri={requestUriString}");
                    var response = httpClient.GetAsync(uri).Result;
                    Logger.Details.Debug($"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=HttpClient.GetAsync");
                    if (response.IsSuccessStatusCode)
                    {
                        var responseAsString = response.Content.ReadAsStringAsync().Result;
                        latestVersionInfo = JsonSerializer.Deserialize<LatestVersionInfo>(responseAsString);
                    }
                }
                Logger.Details.Debug($"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT version={latestVersionInfo?.Version}");
            }
            catch (Exception exc)
            {
                Logger.Details.Debug($"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE_EXCEPTION");
                Logger.Details.Error(exc, "Ignored Exception");
            }
            return latestVersionInfo;
        }

        /// <summary>
        /// The four OS values go into the query string as given. No app key or appstage is sent, so
        /// the answer depends only on the operating system described.
        /// </summary>
        public OperabilityInfo? GetOperabilityInfo(string edition, string version, string build, string extension)
        {
            OperabilityInfo? operabilityInfo = null;
            string requestUriString = $"{_appSettings.UpdateServiceBaseAddress}/update-galdavik/v1/operability/requirements?edition={edition}&version={version}&build={build}&extension={extension}";
            try
            {
                Logger.Details.Debug($"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                var httpClientHandler = new HttpClientHandler();
                httpClientHandler.UseProxy = false;
                using (HttpClient httpClient = new HttpClient(httpClientHandler))
                {
                    System.Uri uri = new Uri(requestUriString);
                    Logger.Details.Debug($"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=HttpClient.GetAsync uri={requestUriString}");
                    var response = httpClient.GetAsync(uri).Result;
                    Logger.Details.Debug($"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=HttpClient.GetAsync");
                    if (response.IsSuccessStatusCode)
                    {
                        var responseAsString = response.Content.ReadAsStringAsync().Result;
                        operabilityInfo = JsonSerializer.Deserialize<OperabilityInfo>(responseAsString);
                    }
                }
                // Evaluation is expected to carry one of the OperabilityInfo CHECK_OS constants.
                Logger.Details.Debug($"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT details={operabilityInfo?.Details}  evaluation={operabilityInfo?.Evaluation}");
            }
            catch (Exception exc)
            {
                Logger.Details.Debug($"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE_EXCEPTION");
                Logger.Details.Error(exc, "Ignored Exception");
            }
            return operabilityInfo;
        }
    }
}
