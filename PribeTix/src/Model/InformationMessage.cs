/*
 * Builds localized release-note messages for display, each holding English and German strings in
 * dictionaries keyed "en" and "de". Every text property looks up its dictionary with one static
 * language code shared by the outer class and both nested classes, so setting Language on any
 * instance switches the text of every message, entry and link at once. The static factories each
 * build the message for one release, with an ascending Id and a version string. Each factory sets
 * Language from its argument, so the most recent factory call decides the language that all
 * earlier messages report too.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PribeTix.Model
{
    /// <summary>
    /// Class to retrieve information message.
    /// </summary>
    public class InformationMessage
    {
        #region Fields
        /// <summary>
        /// Static so the nested entry and link classes can read it without a reference to their
        /// message; it stays "en" until a Language setter runs.
        /// </summary>
        private static string _language = "en";
        #endregion

        #region Public Properties
        /// <summary>
        /// Both dictionaries start with empty "en" and "de" entries so the lookups below cannot
        /// miss; a replacement dictionary lacking the current key makes WindowTitle or SymbolText
        /// throw KeyNotFoundException.
        /// </summary>
        public Dictionary<string, string> WindowTitleDict { get; set; } = new Dictionary<string, string> { { "en", "" }, { "de", "" } };
        public Dictionary<string, string> SymbolTextDict { get; set; } = new Dictionary<string, string> { { "en", "" }, { "de", "" } };
        public bool IsDoNotDisplayMessageAgainVisible { get; set; } = true;
        public long Id { get; set; }
        /// <summary>
        /// Reads the shared static code, not a per-instance one, so two messages built with
        /// different languages both answer in whichever language was set last.
        /// </summary>
        public string WindowTitle => WindowTitleDict[_language];
        public Symbol SymbolId { get; set; }
        public string SymbolText => SymbolTextDict[_language];
        public List<InformationMessageEntry> Entries { get; set; }
        /// <summary>
        /// Returns null when Entries is null, otherwise a new sorted list on each read. OrderBy is
        /// stable, so entries with equal OrderPosition keep their order in Entries, e.g. positions
        /// 2, 1, 1 for A, B, C give B, C, A.
        /// </summary>
        public List<InformationMessageEntry> EntriesOrdered => Entries?.OrderBy(entry => entry.OrderPosition).ToList();
        public string Language
        {
            get => _language;
            // Only the exact string "de" is kept; anything else, including null, "DE" or "fr",
            // becomes "en", so the static code always matches one of the two default dictionary
            // keys.
            set => _language = value == "de" ? value : "en";
        }
          
        public string VersionNumber { get; set; }
		#endregion Public Properties

		#region Public Classes
		/// <summary>
		/// One paragraph of a message, with an optional title, text and link; it reads the outer
		/// class's static language directly, so it has no language of its own.
		/// </summary>
		public class InformationMessageEntry
        {
            public Dictionary<string, string> TitleDict { get; set; } = new Dictionary<string, string> { { "en", "" }, { "de", "" } };
            public Dictionary<string, string> TextDict { get; set; } = new Dictionary<string, string> { { "en", "" }, { "de", "" } };
            public string Title => TitleDict[_language];
            public string Text => TextDict[_language];
            public HyperLink Link { get; set; }
            public int OrderPosition { get; set; }
            /// <summary>
            /// Visibility comes from the raw dictionary value, so an empty string hides the title,
            /// as in the entries of the 5.42 to 5.46 notes, which show text only.
            /// </summary>
            public bool IsTitleVisible => !string.IsNullOrEmpty(TitleDict[_language]);
            /// <summary>
            /// Same rule for the text; the 5.41 notes have an empty text and no link, so only their
            /// title shows.
            /// </summary>
            public bool IsTextVisible => !string.IsNullOrEmpty(TextDict[_language]);
        }

        /// <summary>
        /// Pairs a target address with localized link text; like the entry, it uses the outer
        /// static language for HyperLinkText.
        /// </summary>
        public class HyperLink
        {
            /// <summary>
            /// Only set when a link exists; every factory except the 5.33 notes leaves Link itself
            /// null, so callers must check Link before reading this.
            /// </summary>
            public Uri HyperLinkUri { get; set; }
            public Dictionary<string, string> HyperLinkTextDict { get; set; } = new Dictionary<string, string> { { "en", "" }, { "de", "" } };
            public string HyperLinkText => HyperLinkTextDict[_language];
        }
        #endregion

        /// <summary>
        /// Each factory returns a fresh instance; the Language initializer changes the static code,
        /// so its effect reaches every message already built, not only this one.
        /// </summary>
        public static InformationMessage Get533ReleaseNotes(string language) => new()
        {
            Language = language,
            Id = 1,
            WindowTitleDict = new Dictionary<string, string> { { "en", "New Features" }, { "de", "Programmneuerungen" } },
            SymbolId = Symbol.Information,
            SymbolTextDict = new Dictionary<string, string> { { "en", "What is new?" }, { "de", "Was ist neu?" } },
            Entries = new List<InformationMessageEntry>
            {
                new()
                {
                    // The text strings contain inline Bold tags that stay in Text exactly as
                    // written; the Uri below is parsed when this factory runs, so a malformed
                    // address would make the call throw.
                    TitleDict = new Dictionary<string, string> { { "en", "Change of program interface" }, { "de", "Änderung der Oberfläche" } },
                    TextDict = new Dictionary<string, string> { { "en", "From now on, uploads to <Bold>TORDEREL Personalakte</Bold> are possible. Therefor the program interface has changed." },
                                                             { "de", "Ab dieser Version unterstützt TORDEREL Belegtransfer auch den Upload in die <Bold>TORDEREL Personalakte</Bold>. Hierfür wurden Oberflächenanpassungen vorgenommen." } },
                    Link = new HyperLink() { HyperLinkUri = new Uri("https://help.example/knowledge/help/documents?help-id=belegtransfer-arbeitenpersonalakte&lang=de-DE&topic=Upload%20Online/Belegtransfer"), 
                        HyperLinkTextDict = new Dictionary<string, string> { { "en", "More informations" }, { "de", "Weitere Informationen" } } },
                    OrderPosition = 1
                }
            },
            VersionNumber = "5.33",
            IsDoNotDisplayMessageAgainVisible = true,
        };

        /// <summary>
        /// Id 2 follows Id 1 of the 5.33 notes; Ids rise by one per factory, up to 6 for the 5.46
        /// notes.
        /// </summary>
        public static InformationMessage Get541ReleaseNotes(string language) => new()
        {
            Language = language,
            Id = 2,
            WindowTitleDict = new Dictionary<string, string> { { "en", "New Features" }, { "de", "Programmneuerungen" } },
            SymbolId = Symbol.Information,
            SymbolTextDict = new Dictionary<string, string> { { "en", "What is new?" }, { "de", "Was ist neu?" } },
            Entries = new List<InformationMessageEntry>
            {
                new()
                {
                    // A title with an empty text: IsTitleVisible is true and IsTextVisible false
                    // for both languages.
                    TitleDict = new Dictionary<string, string> { { "en", "Improved performance when starting the application" }, { "de", "Verbesserung der Performance beim Start der Anwendung" } },
                    TextDict = new Dictionary<string, string> { { "en", "" }, { "de", "" } },
                    Link = null,
                    OrderPosition = 1
                }
            },
            VersionNumber = "5.41",
            IsDoNotDisplayMessageAgainVisible = true,
        };

        public static InformationMessage Get542ReleaseNotes(string language) => new()
        {
            Language = language,
            Id = 3,
            WindowTitleDict = new Dictionary<string, string> { { "en", "New Features" }, { "de", "Programmneuerungen" } },
            SymbolId = Symbol.Information,
            SymbolTextDict = new Dictionary<string, string> { { "en", "What is new?" }, { "de", "Was ist neu?" } },
            Entries = new List<InformationMessageEntry>
            {
                new()
                {
                    // An empty title with a text of "\n"-separated lines that start with "- "
                    // makes the entry read as a bullet list below the symbol text.
                    TitleDict = new Dictionary<string, string> { { "en", "" }, { "de", "" } },
                    TextDict = new Dictionary<string, string> { { "en", "- Update Belegtransfer Installer\n- Improvement of the start behavior in terms of runtime and display\n- Performance improvement when loading the company list\n- Bug fixes" },
                        { "de", "- Update des Belegtransfer Installers\n- Verbesserung des Startverhaltens hinsichtlich Laufzeit und Darstellung\n- Performanceverbesserung beim Laden der Unternehmensliste\n- Fehlerbehebungen" } },
                    Link = null,
                    OrderPosition = 1
                }
            },
            VersionNumber = "5.42",
            IsDoNotDisplayMessageAgainVisible = true,
        };

        public static InformationMessage Get543ReleaseNotes(string language) => new()
        {
            Language = language,
            Id = 4,
            WindowTitleDict = new Dictionary<string, string> { { "en", "New Features" }, { "de", "Programmneuerungen" } },
            SymbolId = Symbol.Information,
            SymbolTextDict = new Dictionary<string, string> { { "en", "What is new?" }, { "de", "Was ist neu?" } },
            Entries = new List<InformationMessageEntry>
            {
                new()
                {
                    // Same layout as the 5.42 notes with one extra leading line; the English and
                    // German texts must keep the same number of lines to read alike.
                    TitleDict = new Dictionary<string, string> { { "en", "" }, { "de", "" } },
                    TextDict = new Dictionary<string, string> { { "en", "- Update to Microsoft component .NET 8 Desktop Runtime\n- Update Belegtransfer Installer\n- Improvement of the start behavior in terms of runtime and display\n- Performance improvement when loading the company list\n- Bug fixes" },
                        { "de", "- Update auf die Microsoft Komponente .NET 8 Desktop Runtime\n- Update des Belegtransfer Installers\n- Verbesserung des Startverhaltens hinsichtlich Laufzeit und Darstellung\n- Performanceverbesserung beim Laden der Unternehmensliste\n- Fehlerbehebungen" } },
                    Link = null,
                    OrderPosition = 1
                }
            },
            VersionNumber = "5.43",
            IsDoNotDisplayMessageAgainVisible = true,
        };

        public static InformationMessage Get545ReleaseNotes(string language) => new()
        {
            Language = language,
            Id = 5,
            WindowTitleDict = new Dictionary<string, string> { { "en", "New Features" }, { "de", "Programmneuerungen" } },
            SymbolId = Symbol.Information,
            SymbolTextDict = new Dictionary<string, string> { { "en", "What is new?" }, { "de", "Was ist neu?" } },
            Entries = new List<InformationMessageEntry>
            {
                new()
                {
                    TitleDict = new Dictionary<string, string> { { "en", "" }, { "de", "" } },
                    TextDict = new Dictionary<string, string> { { "en", "- Improvement in error handling for deleted or changed document types in TORDEREL Belege online\n- Bug fixes, among other things, in the ZIP upload (processing of special characters)" },
                        { "de", "- Verbesserung des Fehlerhandlings bei gelöschten oder geänderten Belegtypen in TORDEREL Belege online\n- Fehlerbehebungen u.a. beim ZIP-Upload (Verarbeitung von Umlauten)" } },
                    Link = null,
                    OrderPosition = 1
                }
            },
            VersionNumber = "5.45",
            IsDoNotDisplayMessageAgainVisible = true,
        };

        public static InformationMessage Get546ReleaseNotes(string language) => new()
        {
            Language = language,
            Id = 6,
            WindowTitleDict = new Dictionary<string, string> { { "en", "New Features" }, { "de", "Programmneuerungen" } },
            SymbolId = Symbol.Information,
            SymbolTextDict = new Dictionary<string, string> { { "en", "What is new?" }, { "de", "Was ist neu?" } },
            Entries = new List<InformationMessageEntry>
            {
                new()
                {
                    // The three spaces after "\n" indent a wrapped line under its bullet, so the
                    // first item spans two lines in both languages.
                    TitleDict = new Dictionary<string, string> { { "en", "" }, { "de", "" } },
                    TextDict = new Dictionary<string, string> { { "en", "- Implementation of an advisory message for the flexible distribution\n   of important user information\n- Technical adjustments\n- Bug fixes" },
                        { "de", "- Einbau eines Hinweisfensters zur flexiblen Verteilung von\n   wichtigen Anwenderinformationen\n- Technische Anpassungen\n- Fehlerbehebungen" } },
                    Link = null,
                    OrderPosition = 1
                }
            },
            VersionNumber = "5.46",
            IsDoNotDisplayMessageAgainVisible = true,
        };
    }
}
