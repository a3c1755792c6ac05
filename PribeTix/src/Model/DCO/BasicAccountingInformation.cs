/*
 * JSON-bound accounting settings: fiscal year start and end as raw strings, account length, a
 * chart-of-accounts number and a nested Ledgers object, each mapped by its snake_case name.
 */
using System.Text.Json.Serialization;

namespace PribeTix.Model.DCO
{
    public class BasicAccountingInformation
    {
        [JsonPropertyName("fiscal_year_start")]
        public string FiscalYearStart { get; set; }
        [JsonPropertyName("fiscal_year_end")]
        public string FiscalYearEnd { get; set; }
        [JsonPropertyName("account_length")]
        public int AccountLength { get; set; }
        [JsonPropertyName("torderel_chart_of_accounts")]
        public int TorderelChartOfAccounts { get; set; }
        [JsonPropertyName("ledgers")]
        public Ledgers Ledgers { get; set; }
    }
}
