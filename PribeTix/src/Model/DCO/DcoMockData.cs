/*
 * Supplies fixed sample data built from JSON text held in static strings, plus one hand-built
 * upload settings object. All members are static, so the data is created once, when the class is
 * first touched, and is then shared by every caller. Clients and DocumentTypes are deserialized
 * from the strings declared just above them, so each string must stay above its property.
 * DuoVersionInfo is built directly in code and has a public setter, so any caller can replace it
 * for the rest of the process.
 */
using System.Text.Json;

namespace PribeTix.Model.DCO
{
    /// <summary>
    /// Every member is static, so nothing here depends on an instance. Static initializers run in
    /// the order they appear, the first time any member is used. If one of the deserializations
    /// throws, that first access fails with a TypeInitializationException. Every later access to
    /// the class fails the same way.
    /// </summary>
    internal class DcoMockData
    {
        /// <summary>
        /// Holds eight client records. Each "id" joins consultant_number and client_number with a
        /// hyphen: consultant 29115 and client 6109 give "29115-6109". Nothing in this class checks
        /// that rule, so an edited entry must keep the two in step by hand. The doubled quotes are
        /// the verbatim-string escape for a single quote character. The indentation is only
        /// whitespace to the JSON parser, including the one entry that is not indented to match the
        /// rest.
        /// </summary>
        private static readonly string clientsJson =
            @"[
            {
                ""client_number"": 1,
                ""consultant_number"": 29115,
                ""id"": ""29115-1"",
                ""name"": ""AWdZ Testsession 1""
            },
            {
                ""client_number"": 6109,
                ""consultant_number"": 29115,
                ""id"": ""29115-6109"",
                ""name"": ""Musterholz GmbH""
            },
            {
                ""client_number"": 7,
                ""consultant_number"": 29763,
                ""id"": ""29763-7"",
                ""name"": ""Test SD""
            },
            {
                ""client_number"": 14031,
                ""consultant_number"": 29763,
                ""id"": ""29763-14031"",
                ""name"": ""Erika Standard 2.0 + 3.0 8000 Belege alter Upload""
            },
            {
                ""client_number"": 14033,
                ""consultant_number"": 29763,
                ""id"": ""29763-14033"",
                ""name"": ""Erika Belegverwaltung + Bücher""
            },
            {
                ""client_number"": 84999,
                ""consultant_number"": 29763,
                ""id"": ""29763-84999"",
                ""name"": ""Belegtransfer Tests #1000""
            },
            {
                ""client_number"": 99999,
                ""consultant_number"": 29763,
                ""id"": ""29763-99999"",
                ""name"": ""VORLAGE BELEGTYPEN""
            },
{
                ""client_number"": 11111,
                ""consultant_number"": 29763,
                ""id"": ""29763-11111"",
                ""name"": ""LEERER CLIENT""
            }
        ]";

        /// <summary>
        /// Runs after clientsJson is assigned, because it comes later in the file. If it were moved
        /// above that field, the string would still be null, and Deserialize would throw an
        /// ArgumentNullException. Default serializer options are used, so matching is
        /// case-sensitive. Names such as "client_number" must match Client's property names, or
        /// names mapped to them, exactly. JSON keys with no match are skipped, and the property
        /// they were meant for keeps its default. The same array instance is returned on every
        /// read, so changing an element changes it for all callers.
        /// </summary>
        public static Client[] Clients { get; } = JsonSerializer.Deserialize<Client[]>(clientsJson);

        /// <summary>
        /// Holds an array of eight lists of document types, the same count as the client list. The
        /// lists hold 6, 7, 6, 23, 7, 6, 4 and 0 entries in order. The last list is an empty JSON
        /// array, so it becomes a zero-length array rather than null. "debitCreditIdentifier" is
        /// given for only some entries. For example, "Kasse" has it set to "debit" in the second
        /// list but not in the others. Where the key is absent, that property keeps its default
        /// value. The fourth list holds many unusual names: a single letter, a name made only of
        /// punctuation, a long name run together, and names with digits. Every name is an ordinary
        /// JSON string, so none of them needs extra escaping beyond the doubled quotes.
        /// </summary>
        private static readonly string documentTypesJson =
            @"[
            [
                {
                    ""name"": ""Rechnungseingang"",
                    ""category"": ""invoices_received"",
                    ""debitCreditIdentifier"": ""debit""
                },
                {
                    ""name"": ""Rechnungsausgang"",
                    ""category"": ""outgoing_invoices"",
                    ""debitCreditIdentifier"": ""credit""
                },
                {
                    ""name"": ""Kasse"",
                    ""category"": ""other_documents""
                },
                {
                    ""name"": ""Sonstige"",
                    ""category"": ""other_documents""
                },
                {
                    ""name"": ""DATEV Lohn-Unterlagen"",
                    ""category"": ""personnel_documents""
                },
                {
                    ""name"": ""DATEV Reisekosten-Belege"",
                    ""category"": ""travel_expense_documents""
                }
            ],
            [
                {
                    ""name"": ""Rechnungseingang"",
                    ""category"": ""invoices_received"",
                    ""debitCreditIdentifier"": ""debit""
                },
                {
                    ""name"": ""Rechnungsausgang"",
                    ""category"": ""outgoing_invoices"",
                    ""debitCreditIdentifier"": ""credit""
                },
                {
                    ""name"": ""Kasse"",
                    ""category"": ""other_documents"",
                    ""debitCreditIdentifier"": ""debit""
                },
                {
                    ""name"": ""Sonstige"",
                    ""category"": ""other_documents"",
                    ""debitCreditIdentifier"": ""debit""
                },
                {
                    ""name"": ""Testtyp"",
                    ""category"": ""other_documents""
                },
                {
                    ""name"": ""DATEV Lohn-Unterlagen"",
                    ""category"": ""personnel_documents""
                },
                {
                    ""name"": ""DATEV Reisekosten-Belege"",
                    ""category"": ""travel_expense_documents""
                }
            ],
            [
                {
                    ""name"": ""Rechnungseingang"",
                    ""category"": ""invoices_received"",
                    ""debitCreditIdentifier"": ""debit""
                },
                {
                    ""name"": ""Rechnungsausgang"",
                    ""category"": ""outgoing_invoices"",
                    ""debitCreditIdentifier"": ""credit""
                },
                {
                    ""name"": ""Kasse"",
                    ""category"": ""other_documents""
                },
                {
                    ""name"": ""Sonstige"",
                    ""category"": ""other_documents""
                },
                {
                    ""name"": ""DATEV Lohn-Unterlagen"",
                    ""category"": ""personnel_documents""
                },
                {
                    ""name"": ""DATEV Reisekosten-Belege"",
                    ""category"": ""travel_expense_documents""
                }
            ],
            [
                {
                    ""name"": ""Rechnungseingang"",
                    ""category"": ""invoices_received""
                },
                {
                    ""name"": ""Rechnungsausgang"",
                    ""category"": ""outgoing_invoices"",
                    ""debitCreditIdentifier"": ""credit""
                },
                {
                    ""name"": ""Kasse"",
                    ""category"": ""other_documents""
                },
                {
                    ""name"": ""Sonstige"",
                    ""category"": ""other_documents""
                },
                {
                    ""name"": ""DATEV Lohn-Unterlagen"",
                    ""category"": ""personnel_documents""
                },
                {
                    ""name"": ""DATEV Reisekosten-Belege"",
                    ""category"": ""travel_expense_documents""
                },
                {
                    ""name"": ""Test U"",
                    ""category"": ""invoices_received""
                },
                {
                    ""name"": ""Test111"",
                    ""category"": ""invoices_received"",
                    ""debitCreditIdentifier"": ""debit""
                },
                {
                    ""name"": ""RE"",
                    ""category"": ""invoices_received""
                },
                {
                    ""name"": ""Rechnungseingang 1"",
                    ""category"": ""invoices_received""
                },
                {
                    ""name"": ""neu"",
                    ""category"": ""invoices_received""
                },
                {
                    ""name"": ""neuer Rechnungskreis (RE)"",
                    ""category"": ""invoices_received""
                },
                {
                    ""name"": ""neuer Rechnungsausgang"",
                    ""category"": ""outgoing_invoices""
                },
                {
                    ""name"": ""individuell"",
                    ""category"": ""invoices_received""
                },
                {
                    ""name"": ""individuell RA"",
                    ""category"": ""outgoing_invoices""
                },
                {
                    ""name"": ""maximaleLaengeREmaximaleLaenge"",
                    ""category"": ""invoices_received""
                },
                {
                    ""name"": ""individuell RA1"",
                    ""category"": ""outgoing_invoices""
                },
                {
                    ""name"": ""m"",
                    ""category"": ""outgoing_invoices""
                },
                {
                    ""name"": "".-()"",
                    ""category"": ""invoices_received"",
                    ""debitCreditIdentifier"": ""debit""
                },
                {
                    ""name"": ""individuell Lohn"",
                    ""category"": ""personnel_documents""
                },
                {
                    ""name"": ""individuelle Reisekosten"",
                    ""category"": ""travel_expense_documents""
                },
                {
                    ""name"": ""Blank Buchstaben 1234567899000"",
                    ""category"": ""invoices_received""
                },
                {
                    ""name"": ""noch ein Belegtyp"",
                    ""category"": ""invoices_received""
                }
            ],
            [
                {
                    ""name"": ""Rechnungseingang"",
                    ""category"": ""invoices_received"",
                    ""debitCreditIdentifier"": ""debit""
                },
                {
                    ""name"": ""Rechnungsausgang"",
                    ""category"": ""outgoing_invoices"",
                    ""debitCreditIdentifier"": ""credit""
                },
                {
                    ""name"": ""Kasse"",
                    ""category"": ""other_documents""
                },
                {
                    ""name"": ""Sonstige"",
                    ""category"": ""other_documents""
                },
                {
                    ""name"": ""DATEV Lohn-Unterlagen"",
                    ""category"": ""personnel_documents""
                },
                {
                    ""name"": ""DATEV Reisekosten-Belege"",
                    ""category"": ""travel_expense_documents""
                },
                {
                    ""name"": ""neu"",
                    ""category"": ""invoices_received"",
                    ""debitCreditIdentifier"": ""debit""
                }
            ],
            [
                {
                    ""name"": ""Rechnungseingang"",
                    ""category"": ""invoices_received"",
                    ""debitCreditIdentifier"": ""debit""
                },
                {
                    ""name"": ""Rechnungsausgang"",
                    ""category"": ""outgoing_invoices"",
                    ""debitCreditIdentifier"": ""credit""
                },
                {
                    ""name"": ""Kasse"",
                    ""category"": ""other_documents""
                },
                {
                    ""name"": ""Sonstige"",
                    ""category"": ""other_documents""
                },
                {
                    ""name"": ""DATEV Lohn-Unterlagen"",
                    ""category"": ""personnel_documents""
                },
                {
                    ""name"": ""DATEV Reisekosten-Belege"",
                    ""category"": ""travel_expense_documents""
                }
            ],
            [
                {
                    ""name"": ""Rechnungseingang"",
                    ""category"": ""invoices_received"",
                    ""debitCreditIdentifier"": ""debit""
                },
                {
                    ""name"": ""Rechnungsausgang"",
                    ""category"": ""outgoing_invoices"",
                    ""debitCreditIdentifier"": ""credit""
                },
                {
                    ""name"": ""Kasse"",
                    ""category"": ""other_documents""
                },
                {
                    ""name"": ""Sonstige"",
                    ""category"": ""other_documents""
                }
            ],
            []
        ]";

        /// <summary>
        /// Deserializes into a jagged array, one inner array per list in the JSON and in the same
        /// order. An inner list can then be picked by its position in the outer array. As with
        /// Clients, this must stay below documentTypesJson, or the string is still null when it is
        /// read. The outer array and the inner arrays are shared and can be changed by any caller,
        /// so edits made by one caller are seen by all the others.
        /// </summary>
        public static DocumentType[][] DocumentTypes { get; } =
            JsonSerializer.Deserialize<DocumentType[][]>(documentTypesJson);

        /// <summary>
        /// Unlike the two arrays above, this is built in code rather than parsed from JSON, so its
        /// values cannot fail to load. Both extension lists hold the same five entries, written in
        /// lower case and without a leading dot. Code that compares them against file names must
        /// strip the dot and match the case itself. Because the property has a public setter,
        /// replacing the object affects every later reader. The arrays inside it can also be
        /// changed in place without replacing the object.
        /// </summary>
        public static DuoVersionInfo DuoVersionInfo { get; set; } = new DuoVersionInfo
        {
            AllowedFileExtensions = new[] { "pdf", "jpg", "txt", "xml", "tif" },
            AllowedStapleFileExtensions = new[] { "pdf", "jpg", "txt", "xml", "tif" },
            StapleLogic = "logically",
        };

        /// <summary>
        /// The clients as the personnel file endpoint lists them: the same clients, marked for
        /// that endpoint.
        /// </summary>
        public static Client[] ClientNpa { get; } = Clients.Select(c => new Client
        {
            ClientNumber = c.ClientNumber,
            ConsultantNumber = c.ConsultantNumber,
            Id = c.Id,
            Name = c.Name,
            EndpointToUse = EndpointToUse.Personalakte,
        }).ToArray();
    }
}
