/*
 * Holds auto-test settings for System.Text.Json: two properties carry explicit JSON names, and the
 * third is matched by its own property name. Each property reads and writes a static field, so all
 * instances share one set of values and the latest assignment or deserialization wins.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PribeTix
{
    /// <summary>
    /// Enthält den Inhalt des Auto-Test-Abschnitts sowohl aus der Datei "content-main.json" 
    /// als auch aus der Datei "content-autotest.json"
    /// </summary>
    public class Content
    {
        /// <summary>
        /// Static backing field, so a newly created Content already shows values set through any
        /// earlier instance.
        /// </summary>
        private static Model.UpdateService.LatestVersionInfo? _latestVersionInfo;
        /// <summary>
        /// Stays 0 until set, and the setter accepts any value, including negatives.
        /// </summary>
        private static int _toastRefreshRate;
        private static bool _testSettingsFound;

        // "content-autotest.json"
        [JsonPropertyName("autotestLastversion")]
        public Model.UpdateService.LatestVersionInfo? LatestVersionInfo
        {
            get { return _latestVersionInfo; }
            set { _latestVersionInfo = value; }
        }

        [JsonPropertyName("autotestToastRefreshrate")]
        public int ToastRefreshRate
        {
            get { return _toastRefreshRate; }
            set { _toastRefreshRate = value; }
        }

        // "content-main.json"
        public bool TestSettingsFound
        {
            get { return _testSettingsFound; }
            set { _testSettingsFound = value; }
        }
    }
}
