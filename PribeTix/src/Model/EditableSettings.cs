/*
 * User-editable settings serialized to JSON under snake_case names. They cover final move or
 * delete of processed files, the proxy, the base directory, file ordering, directory naming and
 * the default browser. Properties without an initializer take the type default when a key is
 * missing.
 */
using System.Text.Json.Serialization;

namespace PribeTix.Model
{
    public class EditableSettings
    {
        [JsonPropertyName("move_final")]
        public bool MoveFinal { get; set; }
        [JsonPropertyName("final_move_directory")]
        public string FinalMoveDirectory { get; set; }
        [JsonPropertyName("use_proxy")]
        public bool UseProxy { get; set; }
        [JsonPropertyName("proxy_name")]
        public string ProxyName { get; set; }
        [JsonPropertyName("proxy_password")]
        public string ProxyPassword { get; set; }
        [JsonPropertyName("proxy_address")]
        public string ProxyAddress { get; set; }
        [JsonPropertyName("proxy_port")]
        public string ProxyPort { get; set; }
        [JsonPropertyName("final_delete")]
        public bool FinalDelete { get; set; }
        [JsonPropertyName("final_delete_after_days")]
        public int FinalDeleteAfterDays { get; set; }
        [JsonPropertyName("base_directory")]
        public string BaseDirectory { get; set; }
        [JsonPropertyName("order_files_by_date")]
        public bool OrderFilesByDate { get; set; }
        /// <summary>
        /// Defaults to true when the key is absent; the JSON key differs in form from the property
        /// name.
        /// </summary>
        [JsonPropertyName("keep_order_of_files_new")]
        public bool KeepOrderOfFiles { get; set; } = true;
        [JsonPropertyName("directory_naming_index")]
        public int DirectoryNamingIndex { get; set; }
        [JsonPropertyName("default_browser_radios")]
        public int DefaultBrowserRadios { get; set; }
        [JsonPropertyName("default_browser_name")]
        public string DefaultBrowserName { get; set; }
        [JsonPropertyName("default_browser_path")]
        public string DefaultBrowserPath { get; set; }
    }
}
