/*
 * Holds a client's accounting settings as read from JSON, with each property mapped to a
 * snake_case key. The fiscal year bounds stay as unparsed strings, and Ledgers may be null.
 */
namespace PribeTix.Model.DCO
{
    using System.Text.Json.Serialization;

    public class BasicAccountingInformation
    {
        [JsonPropertyName("fiscal_year_start")]
        public string FiscalYearStart { get; set; }

        [JsonPropertyName("fiscal_year_end")]
        public string FiscalYearEnd { get; set; }

        [JsonPropertyName("account_length")]
        public int AccountLength { get; set; }

        [JsonPropertyName("datev_chart_of_accounts")]
        public int DatevChartOfAccounts { get; set; }

        [JsonPropertyName("ledgers")]
        public Ledgers? Ledgers { get; set; }
    }
}
