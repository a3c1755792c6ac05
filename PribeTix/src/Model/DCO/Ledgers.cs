/*
 * Maps three JSON boolean flags, by their snake_case names, telling whether accounts payable,
 * accounts receivable and cash ledgers are available.
 */
using System.Text.Json.Serialization;

namespace PribeTix.Model.DCO
{
    public class Ledgers
    {
        [JsonPropertyName("is_accounts_payable_ledger_available")]
        public bool IsAccountsPayableLedgerAvailable { get; set; }

        [JsonPropertyName("is_accounts_receivable_ledger_available")]
        public bool IsAccountsReceivableLedgeAvailable { get; set; }

        [JsonPropertyName("is_cash_ledger_available")]
        public bool IsCashLedgerAvailable { get; set; }
    }
}
