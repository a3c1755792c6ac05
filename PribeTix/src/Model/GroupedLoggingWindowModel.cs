/*
 * Turns upload history into display lines for a grouped status view, from two sources: in-memory
 * document state transitions and log files read from disk. Both paths map a state to a category
 * text (successful, error or hint) and a sentence built from resource text parts around the file
 * label, then append a GroupableLoggingLine to the collection the caller passes in. For log files,
 * the file's lines are first parsed into key=value fields (mandant, category, documentName, file,
 * state, details). Help or protocol links are attached when the line carries certain #DCO markers,
 * and lines are kept only if they match the requested consultant and client and, for directory
 * sub-items, the requested document type. Exceptions are logged and swallowed at method, file and
 * line level, so a bad entry only costs the entries it touches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using PribeTix.Logging;
using PribeTix.Resources;
using PribeTix.ViewModel;
using Serilog.Context;
using Serilog.Events;

namespace PribeTix.Model
{
    /// <summary>
    /// Holds no fields; every method writes only into the collection argument it is given, so the
    /// results depend solely on the inputs.
    /// </summary>
    public class GroupedLoggingWindowModel : IGroupedLoggingWindowModel
    {
        /// <summary>
        /// Each tuple pairs a list of transitions with an optional text (Item2) that, when
        /// non-empty, appears in parentheses right after the document label. Lines are appended in
        /// input order without sorting. Transitions whose state has no case below leave stateLabel and
        /// line empty and are skipped.
        /// </summary>
        public void AddDocumentStateHistory(
            ObservableCollection<GroupableLoggingLine> groupableLoggingLines,
            List<Tuple<List<DocumentStateTransition>, string>> documentStateHistory,
            DateTime latestInMemoryDate
        )
        {
            // One try covers the whole loop, so an exception stops processing of all remaining
            // transitions; lines already added stay in the collection.
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                foreach (var docListAndDetails in documentStateHistory)
                {
                    foreach (var docStateTransForDoc in docListAndDetails.Item1)
                    {
                        // stateLabel receives the category resource text and ends up in State, not a
                        // date; the calendar day is taken from DateTimeStamp when the item is
                        // built.
                        string stateLabel = string.Empty;
                        string line = string.Empty;
                        switch (docStateTransForDoc.DocumentState)
                        {
                            case DocumentStateTransition.DocumentStateEnum.UploadSucceeded:
                                stateLabel = PribeTix.Resources.Resources.GroupedLoggingValueSuccessful;
                                // Example: with Item2 = "abc" and label "a.pdf" the line reads
                                // "Part1 a.pdf (abc) Part2"; with an empty or null Item2 the
                                // parentheses are left out entirely.
                                if (string.IsNullOrEmpty(docListAndDetails.Item2))
                                {
                                    line =
                                        $"{PribeTix.Resources.Resources.GroupedLoggingValueSuccessfulTextPart1} {docStateTransForDoc.DocumentLabel} {PribeTix.Resources.Resources.GroupedLoggingValueSuccessfulTextPart2}";
                                }
                                else
                                {
                                    line =
                                        $"{PribeTix.Resources.Resources.GroupedLoggingValueSuccessfulTextPart1} {docStateTransForDoc.DocumentLabel} {"(" + docListAndDetails.Item2 + ")"} {PribeTix.Resources.Resources.GroupedLoggingValueSuccessfulTextPart2}";
                                }

                                break;
                            // The failure cases add " - " and TransitionDetails at the end so the
                            // reason is visible; success and cancellation cases show no details.
                            case DocumentStateTransition.DocumentStateEnum.UploadFailedFatal:
                                stateLabel = PribeTix.Resources.Resources.GroupedLoggingValueError;
                                if (string.IsNullOrEmpty(docListAndDetails.Item2))
                                {
                                    line =
                                        $"{PribeTix.Resources.Resources.GroupedLoggingValueFileErrorTextPart1} {docStateTransForDoc.DocumentLabel} {PribeTix.Resources.Resources.GroupedLoggingValueFileErrorTextPart2} - {docStateTransForDoc.TransitionDetails}";
                                }
                                else
                                {
                                    line =
                                        $"{PribeTix.Resources.Resources.GroupedLoggingValueFileErrorTextPart1} {docStateTransForDoc.DocumentLabel} {"(" + docListAndDetails.Item2 + ")"} {PribeTix.Resources.Resources.GroupedLoggingValueFileErrorTextPart2} - {docStateTransForDoc.TransitionDetails}";
                                }
                                
                                break;
                            // A partially failed upload uses the Zip wording but the same error
                            // category as a full failure.
                            case DocumentStateTransition.DocumentStateEnum.UploadFailedFatalPartially:
                                stateLabel = PribeTix.Resources.Resources.GroupedLoggingValueError;
                                if (string.IsNullOrEmpty(docListAndDetails.Item2))
                                {
                                    line =
                                        $"{PribeTix.Resources.Resources.GroupedLoggingValueErrorTextZipPart1} {docStateTransForDoc.DocumentLabel} {PribeTix.Resources.Resources.GroupedLoggingValueErrorTextZipPart2} - {docStateTransForDoc.TransitionDetails}";
                                }
                                else
                                {
                                    line =
                                        $"{PribeTix.Resources.Resources.GroupedLoggingValueErrorTextZipPart1} {docStateTransForDoc.DocumentLabel} {"(" + docListAndDetails.Item2 + ")"} {PribeTix.Resources.Resources.GroupedLoggingValueErrorTextZipPart2} - {docStateTransForDoc.TransitionDetails}";
                                }
                                
                                break;
                            // All three cancellation states map to the hint category; only the
                            // wording differs between user cancel, logout and partial logout.
                            case DocumentStateTransition.DocumentStateEnum.UploadCanceledByUser:
                                stateLabel = PribeTix.Resources.Resources.GroupedLoggingValueHint;
                                if (string.IsNullOrEmpty(docListAndDetails.Item2))
                                {
                                    line =
                                        $"{PribeTix.Resources.Resources.GroupedLoggingValueHintTextPart1} {docStateTransForDoc.DocumentLabel} {PribeTix.Resources.Resources.GroupedLoggingValueHintTextPart2}";
                                }
                                else
                                {
                                    line =
                                        $"{PribeTix.Resources.Resources.GroupedLoggingValueHintTextPart1} {docStateTransForDoc.DocumentLabel} {"(" + docListAndDetails.Item2 + ")"} {PribeTix.Resources.Resources.GroupedLoggingValueHintTextPart2}";
                                }
                                
                                break;
                            case DocumentStateTransition.DocumentStateEnum.UploadCanceledByLogout:
                                stateLabel = PribeTix.Resources.Resources.GroupedLoggingValueHint;
                                if (string.IsNullOrEmpty(docListAndDetails.Item2))
                                {
                                    line =
                                        $"{PribeTix.Resources.Resources.GroupedLoggingValueHintCanceledByLogoutPart1} {docStateTransForDoc.DocumentLabel} {PribeTix.Resources.Resources.GroupedLoggingValueHintCanceledByLogoutPart2}";
                                }
                                else
                                {
                                    line =
                                        $"{PribeTix.Resources.Resources.GroupedLoggingValueHintCanceledByLogoutPart1} {docStateTransForDoc.DocumentLabel} {"(" + docListAndDetails.Item2 + ")"} {PribeTix.Resources.Resources.GroupedLoggingValueHintCanceledByLogoutPart2}";
                                }
                                
                                break;
                            case DocumentStateTransition.DocumentStateEnum.UploadCanceledPartiallyByLogout:
                                stateLabel = PribeTix.Resources.Resources.GroupedLoggingValueHint;
                                if (string.IsNullOrEmpty(docListAndDetails.Item2))
                                {
                                    line =
                                        $"{PribeTix.Resources.Resources.GroupedLoggingValueHintPartiallyCanceledByLogoutPart1} {docStateTransForDoc.DocumentLabel} {PribeTix.Resources.Resources.GroupedLoggingValueHintPartiallyCanceledByLogoutPart2}";
                                }
                                else
                                {
                                    line =
                                        $"{PribeTix.Resources.Resources.GroupedLoggingValueHintPartiallyCanceledByLogoutPart1} {docStateTransForDoc.DocumentLabel} {"(" + docListAndDetails.Item2 + ")"} {PribeTix.Resources.Resources.GroupedLoggingValueHintPartiallyCanceledByLogoutPart2}";
                                }
                                
                                break;
                            // The upload itself worked, but the follow-up step failed, so this is
                            // shown as an error. The wording depends on whether the label ends in
                            // ".zip", compared case-insensitively under the current culture:
                            // "Scan.ZIP" gets the zip text, "scan.pdf" the plain one.
                            case DocumentStateTransition.DocumentStateEnum.UploadSucceededButMoveOrDeleteFailed:
                                stateLabel = PribeTix.Resources.Resources.GroupedLoggingValueError;
                                if (string.IsNullOrEmpty(docListAndDetails.Item2))
                                {
                                    if (docStateTransForDoc.DocumentLabel.EndsWith(".zip", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        line =
                                            $"{PribeTix.Resources.Resources.GroupedLoggingValueErrorTextDeleteOrMoveFailedZipPart1} {docStateTransForDoc.DocumentLabel} {PribeTix.Resources.Resources.GroupedLoggingValueErrorTextDeleteOrMoveFailedZipPart2} - {docStateTransForDoc.TransitionDetails}";
                                    }
                                    else
                                    {
                                        line =
                                            $"{PribeTix.Resources.Resources.GroupedLoggingValueErrorTextDeleteOrMoveFailedPart1} {docStateTransForDoc.DocumentLabel} {PribeTix.Resources.Resources.GroupedLoggingValueErrorTextDeleteOrMoveFailedPart2} - {docStateTransForDoc.TransitionDetails}";
                                    }
                                }
                                else
                                {
                                    if (docStateTransForDoc.DocumentLabel.EndsWith(".zip", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        line =
                                            $"{PribeTix.Resources.Resources.GroupedLoggingValueErrorTextDeleteOrMoveFailedZipPart1} {docStateTransForDoc.DocumentLabel} {"(" + docListAndDetails.Item2 + ")"} {PribeTix.Resources.Resources.GroupedLoggingValueErrorTextDeleteOrMoveFailedZipPart2} - {docStateTransForDoc.TransitionDetails}";
                                    }
                                    else
                                    {
                                        line =
                                            $"{PribeTix.Resources.Resources.GroupedLoggingValueErrorTextDeleteOrMoveFailedPart1} {docStateTransForDoc.DocumentLabel} {"(" + docListAndDetails.Item2 + ")"} {PribeTix.Resources.Resources.GroupedLoggingValueErrorTextDeleteOrMoveFailedPart2} - {docStateTransForDoc.TransitionDetails}";
                                    }
                                }
                                
                                break;
                        }

                        // Guard for states without a case: both strings are still empty, so
                        // nothing is added.
                        if (!string.IsNullOrEmpty(stateLabel) && !string.IsNullOrEmpty(line))
                        {
                            // Day and Time are formatted with the current culture's short date and
                            // long time patterns; GroupedLoggingTime is appended as a suffix to
                            // the time text.
                            GroupableLoggingLine newModelItem = new GroupableLoggingLine()
                            {
                                Line = line,
                                Day = docStateTransForDoc.DateTimeStamp.ToShortDateString(),
                                Time =
                                    docStateTransForDoc.DateTimeStamp.ToLongTimeString()
                                    + PribeTix.Resources.Resources.GroupedLoggingTime,
                                State = stateLabel
                            };

                            groupableLoggingLines.Add(newModelItem);
                            if (docStateTransForDoc.DateTimeStamp < latestInMemoryDate)
                            {
                                latestInMemoryDate = docStateTransForDoc.DateTimeStamp;
                            }
                        }
                    }
                }
                
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception e)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(e, "Ignored Exception");
            }
                
        }

        /// <summary>
        /// Opening with FileShare.ReadWrite lets the file be read while another handle still has it
        /// open for writing, which a read with FileShare.Read would refuse. Returns lines without
        /// terminators; an empty file gives an empty array, and a missing file throws to the
        /// caller.
        /// </summary>
        private string[] SafeReadAllLines(string path)
        {
            using (var csv = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(csv))
            {
                List<string> file = new List<string>();
                // Looping on EndOfStream means a trailing newline does not produce an extra empty
                // last line.
                while (!sr.EndOfStream)
                {
                    file.Add(sr.ReadLine());
                }
                return file.ToArray();
            }
        }

        /// <summary>
        /// Reads the given log files and appends one line per recognised entry. Files are processed
        /// in descending path order and each file's lines from last to first, so with names that
        /// sort by date and lines appended over time the newest entries come first. Without
        /// isDirectorySubItem, every entry matching the consultant and client numbers is shown with
        /// its document name in parentheses. With isDirectorySubItem, the document name must also
        /// equal documentTypeToFilter, and the parenthesised name is omitted.
        /// </summary>
        public void AddFinalLoggingFiles(
                ObservableCollection<GroupableLoggingLine> groupableLoggingLines,
                DateTime latestInMemoryDate,
                uint consultantNrToFilter,
                uint clientNrToFilter,
                string documentTypeToFilter,
                string[] fileArr,
                bool isDirectorySubItem
            )
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
            // Each file has its own try, so one unreadable file is skipped while the others are
            // still processed.
            foreach (var finalFilePath in fileArr.OrderByDescending(s => s))
            {
                try
                {
                    Logger.Details.Debug(
                        $"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=FILE_SCOPE_ENTRY filePath={finalFilePath}"
                    );
                    // Reverse on the array yields the lines last to first; the whole file is read
                    // into memory first.
                    foreach (var csvLine in SafeReadAllLines(finalFilePath).Reverse())
                    {
                        // The per-line try means a malformed line is logged and skipped without
                        // affecting its neighbours. Examples are a line shorter than 25
                        // characters, which throws in Substring, or a timestamp that
                        // DateTime.Parse rejects.
                        try
                        {
                            Logger.Details.Debug(
                                $"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=LINE_SCOPE_ENTRY line={csvLine}"
                            );
                            // Fixed layout: the first 21 characters are a timestamp parsed with
                            // the current culture, characters 21 to 24 are skipped, and the
                            // key=value part starts at index 25.
                            DateTime dateTime = DateTime.Parse(csvLine.Substring(0, 21));
                            string rest = csvLine.Substring(25);

                            // Each field runs from the end of its " key=" marker to the start of
                            // the next marker, so the markers must appear in the order mandant,
                            // category, documentName, file, state, details. If a field's following
                            // marker is missing, that field keeps its default; details runs to the
                            // end of the line.
                            int idxofMandant = rest.IndexOf(" mandant=");
                            int idxofCategory = rest.IndexOf(" category=");
                            int idxofDocumentName = rest.IndexOf(" documentName=");
                            int idxofFile = rest.IndexOf(" file=");
                            int idxofState = rest.IndexOf(" state=");
                            int idxofDetails = rest.IndexOf(" details=");

                            string stateLabel = string.Empty;
                            string line = string.Empty;
                            uint clientNr = 0;
                            uint consultantNr = 0;
                            string category = string.Empty;
                            string documentName = string.Empty;
                            string file = string.Empty;
                            // At most one link per line; when several conditions below match, the
                            // last assignment wins.
                            Uri uri = null;
                            string uriRef = "";

                            // Filled only for lines with the #DCO01253 marker; otherwise the item
                            // gets an empty list rather than null.
                            var errorHyperlinks = new List<DuplicateErrorHyperlinkItem>();
                            
                            string stateString = string.Empty;
                            // The mandant value must have exactly two parts separated by '-'.
                            // "12345-678" gives consultantNr 12345 and clientNr 678. Any other
                            // shape leaves both at 0, and TryParse also sets 0 for a part that is
                            // not a valid uint, so such lines only pass a filter of 0.
                            if (idxofMandant >= 0 && idxofCategory >= 0)
                            {
                                // Start is the marker position plus its 9 characters. Length is
                                // the distance to the next marker minus those 9. Example: "
                                // mandant=" at index 10 and " category=" at 28 gives a value
                                // starting at 19 that is 9 characters long.
                                string mandantString = rest.Substring(idxofMandant+" mandant=".Length, idxofCategory-idxofMandant- " mandant=".Length);
                                string[] mandantStringArr = mandantString.Split('-');
                                if (mandantStringArr.Length == 2)
                                {
                                    uint.TryParse(mandantStringArr[0], out consultantNr);
                                    uint.TryParse(mandantStringArr[1], out clientNr);
                                }
                            }
                            
                            if (idxofCategory >= 0 && idxofDocumentName >= 0)
                            {
                                category = rest.Substring(idxofCategory + " category=".Length, idxofDocumentName - idxofCategory - " category=".Length);
                            }
                            
                            if (idxofDocumentName >= 0 && idxofFile >= 0)
                            {
                                documentName =rest.Substring(idxofDocumentName+ " documentName=".Length, idxofFile-idxofDocumentName- " documentName=".Length);
                            }
                            
                            if (idxofFile >= 0 && idxofState >= 0)
                            {
                                file = rest.Substring(idxofFile + " file=".Length, idxofState - idxofFile - " file=".Length);
                            }

                            // The state token ends at the details marker if there is one,
                            // otherwise at the end of the line.
                            if (idxofState >= 0)
                            {
                                stateString = idxofDetails<0
                                    ? rest.Substring(idxofState + " state=".Length)
                                    : rest.Substring(idxofState + " state=".Length, idxofDetails-idxofState- " state=".Length);

                                // Sub-item views are already restricted to one document name, so
                                // the parenthesised name is only added outside them.
                                string docTypeDisplayString = "";
                                if (!isDirectorySubItem)
                                {
                                    docTypeDisplayString = " (" + documentName + ")";
                                }

                                // Tokens are matched exactly and case-sensitively. An unknown
                                // token is logged as an error and leaves stateLabel empty, so no line is
                                // produced for it.
                                switch (stateString)
                                {
                                    case "FileDeletedOrMoved":
                                        stateLabel = PribeTix.Resources.Resources.GroupedLoggingValueSuccessful;
                                        line =
                                            $"{PribeTix.Resources.Resources.GroupedLoggingValueSuccessfulTextPart1} {file}{docTypeDisplayString} {PribeTix.Resources.Resources.GroupedLoggingValueSuccessfulTextPart2}";
                                        break;
                                    case "JobDeletedOrMoved":
                                        stateLabel = PribeTix.Resources.Resources.GroupedLoggingValueSuccessful;
                                        line =
                                            $"{PribeTix.Resources.Resources.GroupedLoggingValueJobDeletedOrMovedPart1} {file}{docTypeDisplayString} {PribeTix.Resources.Resources.GroupedLoggingValueJobDeletedOrMovedPart2}";
                                        break;
                                    case "UploadNotPossible":
                                    case "UploadFailed":
                                        stateLabel = PribeTix.Resources.Resources.GroupedLoggingValueError;
                                        // The markers are searched in the whole raw line,
                                        // including the details text. If several are present, the
                                        // later check overwrites the link, so #DCO01301 wins over
                                        // #DCO01300, which wins over #DCO01253.
                                        if (csvLine.Contains("#DCO01253"))
                                        {
                                            uri = new Uri("https://www.vendor.example/go/int_os_belegtransfer_duplikatspruefung");
                                            uriRef = PribeTix.Resources.Resources.GroupedLoggingValueDCO01253HyperlinkText;
                                        }

                                        if (csvLine.Contains("#DCO01300"))
                                        {
                                            uri = new Uri(@"https://apps.vendor.example/help-center/documents/1026921");
                                            uriRef = PribeTix.Resources.Resources.GroupedLoggingValueDCO01300HyperlinkText;
                                        }

                                        if (csvLine.Contains("#DCO01301"))
                                        {
                                            uri = new Uri(
                                                @"https://www.vendor.example/go/int_os_belegenext_einschraenkungen");
                                            uriRef = PribeTix.Resources.Resources.GroupedLoggingValueDCO01301HyperlinkText;
                                        }

                                        line =
                                            $"{PribeTix.Resources.Resources.GroupedLoggingValueFileErrorTextPart1} {file}{docTypeDisplayString} {PribeTix.Resources.Resources.GroupedLoggingValueFileErrorTextPart2}";
                                        break;
                                    case "JobCreationFailed":
                                    case "JobFinalizingFailedFatal":
                                        stateLabel = PribeTix.Resources.Resources.GroupedLoggingValueError;
                                        if (csvLine.Contains("#DCO01253"))
                                        {
                                            uri = new Uri(@"https://www.vendor.example/go/int_os_belegtransfer_duplikatspruefung");
                                            uriRef = PribeTix.Resources.Resources.GroupedLoggingValueDCO01253HyperlinkText;
                                        }

                                        if (csvLine.Contains("#DCO01300"))
                                        {
                                            uri = new Uri(@"https://apps.vendor.example/help-center/documents/1026921");
                                            uriRef = PribeTix.Resources.Resources.GroupedLoggingValueDCO01300HyperlinkText;
                                        }

                                        if (csvLine.Contains("#DCO01301"))
                                        {
                                            uri = new Uri(
                                                @"https://www.vendor.example/go/int_os_belegenext_einschraenkungen");
                                            uriRef = PribeTix.Resources.Resources.GroupedLoggingValueDCO01301HyperlinkText;
                                        }

                                        line =
                                            $"{PribeTix.Resources.Resources.GroupedLoggingValueJobErrorTextPart1} {file}{docTypeDisplayString} {PribeTix.Resources.Resources.GroupedLoggingValueJobErrorTextPart2}";
                                        break;
                                        // The job states link to a page built from the parsed
                                        // consultant and client numbers; if the mandant field was
                                        // missing or malformed, both are 0 in the link.
                                        case "JobProtocolEntriesSuccess":
                                            stateLabel = PribeTix.Resources.Resources.GroupedLoggingValueSuccessful;
                                            uri = new Uri($@"https://webapps.vendor.example/ibwp/?BERATER={consultantNr}&MANDANT={clientNr}&ANWENDUNG=BEDI&BELEGE_STARTMID=89");
                                            uriRef = PribeTix.Resources.Resources.GroupedLoggingValueJobHyperlinkText;
                                            line =
                                                $"{PribeTix.Resources.Resources.GroupedLoggingValueJobProtocolSuccessPart1} {file}{docTypeDisplayString} {PribeTix.Resources.Resources.GroupedLoggingValueJobProtocolSuccessPart2}";
                                            break;
                                        case "JobGetStatusFailed":
                                            stateLabel = PribeTix.Resources.Resources.GroupedLoggingValueError;
                                            uri = new Uri($@"https://webapps.vendor.example/ibwp/?BERATER={consultantNr}&MANDANT={clientNr}&ANWENDUNG=BEDI&BELEGE_STARTMID=89");
                                            uriRef = PribeTix.Resources.Resources.GroupedLoggingValueJobHyperlinkText;
                                            line =
                                                $"{PribeTix.Resources.Resources.GroupedLoggingValueJobErrorGettingJobProtocolPart1} {file}{docTypeDisplayString} {PribeTix.Resources.Resources.GroupedLoggingValueJobErrorGettingJobProtocolPart2}";
                                            break;
                                        case "JobProtocolEntriesError":
                                            stateLabel = PribeTix.Resources.Resources.GroupedLoggingValueError;
                                            uri = new Uri($@"https://webapps.vendor.example/ibwp/?BERATER={consultantNr}&MANDANT={clientNr}&ANWENDUNG=BEDI&BELEGE_STARTMID=89");
                                            uriRef = PribeTix.Resources.Resources.GroupedLoggingValueJobHyperlinkText;
                                            line =
                                                $"{PribeTix.Resources.Resources.GroupedLoggingValueJobProtocolErrorPart1} {file}{docTypeDisplayString} {PribeTix.Resources.Resources.GroupedLoggingValueJobProtocolErrorPart2}";
                                            break;
                                        case "JobTimeOut":
                                            stateLabel = PribeTix.Resources.Resources.GroupedLoggingValueHint;
                                            uri = new Uri($@"https://webapps.vendor.example/ibwp/?BERATER={consultantNr}&MANDANT={clientNr}&ANWENDUNG=BEDI&BELEGE_STARTMID=89");
                                            uriRef = PribeTix.Resources.Resources.GroupedLoggingValueJobHyperlinkText;
                                            line =
                                                $"{PribeTix.Resources.Resources.GroupedLoggingValueJobTimeOutPart1} {file}{docTypeDisplayString} {PribeTix.Resources.Resources.GroupedLoggingValueJobTimeOutPart2}";
                                            break;
                                        case "UploadCanceledByUser":
                                        stateLabel = PribeTix.Resources.Resources.GroupedLoggingValueHint;
                                        line =
                                            $"{PribeTix.Resources.Resources.GroupedLoggingValueHintTextPart1} {file}{docTypeDisplayString} {PribeTix.Resources.Resources.GroupedLoggingValueHintTextPart2}";
                                        break;
                                    case "UploadCanceledByLogout":
                                        stateLabel = PribeTix.Resources.Resources.GroupedLoggingValueHint;
                                        line =
                                            $"{PribeTix.Resources.Resources.GroupedLoggingValueHintCanceledByLogoutPart1} {file}{docTypeDisplayString} {PribeTix.Resources.Resources.GroupedLoggingValueHintCanceledByLogoutPart2}";
                                        break;
                                    case "UploadCanceledPartiallyByLogout":
                                        stateLabel = PribeTix.Resources.Resources.GroupedLoggingValueHint;
                                        line =
                                            $"{PribeTix.Resources.Resources.GroupedLoggingValueHintPartiallyCanceledByLogoutPart1} {file}{docTypeDisplayString} {PribeTix.Resources.Resources.GroupedLoggingValueHintPartiallyCanceledByLogoutPart2}";
                                        break;
                                    // Only two markers are checked here; a #DCO01301 marker on a
                                    // partial failure gets no link.
                                    case "UploadFailedPartially":
                                        stateLabel = PribeTix.Resources.Resources.GroupedLoggingValueError;
                                        if (csvLine.Contains("#DCO01253"))
                                        {
                                            uri = new Uri(@"https://www.vendor.example/go/int_os_belegtransfer_duplikatspruefung");
                                            uriRef = PribeTix.Resources.Resources.GroupedLoggingValueDCO01253HyperlinkText;
                                        }

                                        if (csvLine.Contains("#DCO01300"))
                                        {
                                            uri = new Uri(@"https://apps.vendor.example/help-center/documents/1026921");
                                            uriRef = PribeTix.Resources.Resources.GroupedLoggingValueDCO01300HyperlinkText;
                                        }

                                        line =
                                            $"{PribeTix.Resources.Resources.GroupedLoggingValueErrorTextZipPart1} {file}{docTypeDisplayString} {PribeTix.Resources.Resources.GroupedLoggingValueErrorTextZipPart2}";
                                        break;
                                    // The zip decision uses the parsed file field, compared
                                    // case-insensitively under the current culture.
                                    case "DeleteOrMoveFailed":
                                        stateLabel = PribeTix.Resources.Resources.GroupedLoggingValueError;
                                        if (file.EndsWith(".zip", StringComparison.CurrentCultureIgnoreCase))
                                        {
                                            line =
                                                $"{PribeTix.Resources.Resources.GroupedLoggingValueErrorTextDeleteOrMoveFailedZipPart1} {file}{docTypeDisplayString} {PribeTix.Resources.Resources.GroupedLoggingValueErrorTextDeleteOrMoveFailedZipPart2}";
                                            // This break leaves the switch so the zip wording is
                                            // not overwritten by the plain wording below.
                                            break;
                                        }
                                        
                                        line =
                                            $"{PribeTix.Resources.Resources.GroupedLoggingValueErrorTextDeleteOrMoveFailedPart1} {file}{docTypeDisplayString} {PribeTix.Resources.Resources.GroupedLoggingValueErrorTextDeleteOrMoveFailedPart2}";
                                        break;
                                    case "JobDeleteOrMoveFailed":
                                        stateLabel = PribeTix.Resources.Resources.GroupedLoggingValueError;
                                        line =
                                            $"{PribeTix.Resources.Resources.GroupedLoggingValueErrorTextDeleteOrMoveFailedJobPart1} {file}{docTypeDisplayString} {PribeTix.Resources.Resources.GroupedLoggingValueErrorTextDeleteOrMoveFailedJobPart2}";
                                        break;
                                    // The resource template gets %1% replaced by the details text
                                    // plus the document-name suffix and %2% by the file field.
                                    // Because details are used here, the generic ": details" step
                                    // below skips this state.
                                    case "filenameChanged":
                                        stateLabel = PribeTix.Resources.Resources.GroupedLoggingValueHint;
                                        line =
                                            PribeTix.Resources.Resources.GroupedLoggingValueHintRenamedFilename
                                                .Replace("%1%", rest.Substring(idxofDetails + " details=".Length) + docTypeDisplayString)
                                                .Replace("%2%", file??"") ?? "";
                                        break;
                                    default:
                                        Logger.Details.Error(
                                            $"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=ERROR Not expected value of stateString: {stateString}, file={file}");
                                        break;
                                }
                            }
                            // Appends ": " and the details to the sentence. If no state case
                            // matched, line becomes non-empty here, but stateLabel is still empty, so the
                            // guard below still drops the entry.
                            if (idxofDetails>=0 && stateString != "filenameChanged" ) {
                                string detailString= rest.Substring(idxofDetails + " details=".Length);
                                // Details with this marker are split on "@@": the first part stays
                                // as shown text, and every later part becomes its own link built
                                // from consultant, client and that part. Example: "text@@a1@@b2"
                                // shows "text" and adds links labelled "a1" and "b2"; without "@@"
                                // the text is unchanged and no links are added.
                                if (csvLine.Contains("#DCO01253")) {
                                    try {
                                        string[] duplicateOriginalSplit=detailString?.Split("@@");
                                        detailString= duplicateOriginalSplit?[0]??"";
                                        foreach (var duplicateOriginalIdAndNewId in duplicateOriginalSplit.ToList().TakeLast(duplicateOriginalSplit.Length-1)) {
                                            var duplicateErrorHyperlinkItem=new DuplicateErrorHyperlinkItem(new Uri($@"https://webapps.vendor.example/duo-document-info/clients/{consultantNr}-{clientNr}/documents/{duplicateOriginalIdAndNewId}/details?header=true") , duplicateOriginalIdAndNewId);
                                            errorHyperlinks.Add(duplicateErrorHyperlinkItem);
                                        }
                                    }
                                    catch (Exception e) {
                                        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=LINE_SCOPE_ABORT behaviour=IGNORE line=" + csvLine);
                                        Logger.Details.Error(e, "Ignored Exception");
                                    }
                                }
                                // For these markers everything after the first "@@" is dropped,
                                // and no extra links are created.
                                if (csvLine.Contains("#DCO01300") || csvLine.Contains("#DCO01301"))
                                {
                                    try { 
                                        detailString =  detailString?.Split( "@@")[0];
                                    }
                                    catch (Exception e) {
                                        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=LINE_SCOPE_ABORT behaviour=IGNORE line=" + csvLine);
                                        Logger.Details.Error(e, "Ignored Exception");
                                    }
                                }
                                line += ": " + detailString;
                            }
                            // Adds a further resource sentence after any details, so it always
                            // comes last.
                            if (stateString=="JobDeleteOrMoveFailed")
                            {
                                line +=" "+PribeTix.Resources.Resources.GroupedLoggingValueJobDeletedOrMovedFailed;
                            }

                            // From latestInMemoryDate on, entries are held in memory and shown from the
                            // state history already.
                            if (!string.IsNullOrEmpty(stateLabel) && !string.IsNullOrEmpty(line) && dateTime < latestInMemoryDate)
                            {
                                // Both numbers must match exactly; lines without a usable mandant
                                // field carry 0 and 0.
                                bool isCorrectClient = (consultantNr == consultantNrToFilter && clientNr == clientNrToFilter); 
                                // The non-short-circuit & evaluates both bools but gives the same
                                // result as &&. This branch accepts any document name, while the
                                // next one is for sub-items and also requires the document name to
                                // match.
                                if (!isDirectorySubItem & isCorrectClient)
                                {
                                    Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=LINE_PROTOCOL_CHECKPOINT logLine=" + line);
                                    GroupableLoggingLine newModelItem = new GroupableLoggingLine()
                                    {
                                        Line = line,
                                        Day = dateTime.ToShortDateString(),
                                        Time = dateTime.ToLongTimeString() + PribeTix.Resources.Resources.GroupedLoggingTime,
                                        State = stateLabel,
                                        HyperLinkProtocolOrDuplicate = uri,
                                        HyperLinkProtocolOrDuplicateText = uriRef,
                                        HyperLinksDuplicatesList = errorHyperlinks
                                    };
                                    groupableLoggingLines.Add(newModelItem);

                                }
                                else if(isDirectorySubItem & isCorrectClient 
                                        && documentName.Equals(documentTypeToFilter, StringComparison.CurrentCultureIgnoreCase)
                                    )   
                                {
                                    Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=LINE_PROTOCOL_CHECKPOINT logLine=" + line);
                                    GroupableLoggingLine upNewModelItem = new GroupableLoggingLine()
                                    {
                                        Line = line,
                                        Day = dateTime.ToShortDateString(),
                                        Time = dateTime.ToLongTimeString() + PribeTix.Resources.Resources.GroupedLoggingTime,
                                        State = stateLabel,
                                        HyperLinkProtocolOrDuplicate = uri,
                                        HyperLinkProtocolOrDuplicateText = uriRef,
                                        HyperLinksDuplicatesList = errorHyperlinks
                                    };
                                    groupableLoggingLines.Add(upNewModelItem);
                                }
                            }
                            Logger.Details.Debug(
                                $"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=LINE_SCOPE_EXIT line={csvLine}"
                            );
                        }
                        catch (Exception e)
                        {
                            Logger.Details.Debug(
                                $"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=LINE_SCOPE_ABORT behaviour=IGNORE line={csvLine}");
                            Logger.Details.Error(e, "Ignored Exception");
                        }
                    }

                    Logger.Details.Debug(
                        $"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=FILE_SCOPE_EXIT filePath={finalFilePath}"
                        );
                }
                catch (Exception e)
                {
                    Logger.Details.Debug(
                        $"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=FILE_SCOPE_ABORT behaviour=IGNORE filePath={finalFilePath}"
                    );
                    Logger.Details.Error(e, "Ignored Exception");
                }
            }
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
        }

        /// <summary>
        /// One link for a #DCO01253 entry. The display text is the raw segment taken from the
        /// details, and the same segment is part of the target address.
        /// </summary>
        public class DuplicateErrorHyperlinkItem
        {

            public DuplicateErrorHyperlinkItem(Uri hyperlinkUri, string hyperlinkText)
            {
                HyperlinkUri= hyperlinkUri;
                HyperlinkText= hyperlinkText;
            }
            
            public string HyperlinkText { get; set; }
            public Uri HyperlinkUri { get; set; }
        }
    }
}
