/*
 * Models one configured document-type subfolder of a client folder: System.Text.Json reads and
 * writes only its paths, job flag, fault flag and document type, and every runtime member is
 * marked JsonIgnore. After construction or deserialization, one of the two setup methods must run
 * to create the document list, the state history and the statistics, because every counting method
 * and the view refresh use them. TryAddDocumentsInProgress takes the file names found in the
 * folder, sends each one to either the job (archive/chunk) path or the standard path, and records
 * the new DocumentInProgress entries. The status methods then append a history entry, update the
 * counters of the parent ClientFolder and of this folder's own FolderStatistics, may show a tray
 * balloon, and finally push derived flags to the linked DirectorySubItem. The four
 * reality-deviation flags are mirrored onto that same view item whenever they are set.
 */
using PribeTix.Model.DCO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace PribeTix.Model
{
    /// <summary>
    /// Abilden eines Package-Ordners in der config.json.
    /// </summary>
    public class DocumentTypeSubfolder
    {
        /// <summary>
        /// Checkt ob das reality deviation limit zutrifft.
        /// </summary>
        [JsonIgnore]
        public bool RealityDeviationHasNoLimits
        {
            // True only when none of the four deviation flags is set; for example, a folder that
            // is missing on disk (DirectoryNotAvailable true) yields false, even if the document
            // type exists and is reachable.
            get
            {
                return RealityDeviationDcoDocumentTypeNotAvailable == false
                    && RealityDeviationDcoDocumentTypeNotAccessible == false
                    && RealityDeviationDirectoryNotAvailable == false
                    && RealityDeviationDirectoryNotAccessible == false;
            }
        }

        /// <summary>
        /// Set sämtliche reality deviation limits auf false.
        /// </summary>
        public void RealityDeviationClearLimits()
        {
            // Clears through the properties rather than the backing fields, so a linked
            // DirectorySubItem has its four DCO/FS markers reset as well; without a linked item
            // only the fields change.
            RealityDeviationDcoDocumentTypeNotAccessible = false;
            RealityDeviationDcoDocumentTypeNotAvailable = false;
            RealityDeviationDirectoryNotAvailable = false;
            RealityDeviationDirectoryNotAccessible = false;
        }

        /// <summary>
        /// Über den Dashboard Job zu setzen.
        /// </summary>
        [JsonIgnore]
        public DocumentOfPackageInProgress DocumentOfPackageInProgress { get; set; }

        //--- PRIVATE ---------------------------------------------------------
        private bool realityDeviationDcoDocumentTypeNotAvailable;
        private bool realityDeviationDcoDocumentTypeNotAccessible;
        private bool realityDeviationDirectoryNotAvailable;
        private bool realityDeviationDirectoryNotAccessible;

        /// <summary>
        /// Ist key = DocumentType im DCO vorhanden.
        /// </summary>
        [JsonIgnore]
        public bool RealityDeviationDcoDocumentTypeNotAvailable
        {
            get
            {
                return realityDeviationDcoDocumentTypeNotAvailable;
            }
            // Every assignment also reaches the linked view item. Assigning DirectorySubItem later
            // does not copy this value over, because UpdateDirectorySubItem only transfers
            // statistics, so the flag reaches the view only if it is set while an item is linked.
            set
            {
                realityDeviationDcoDocumentTypeNotAvailable = value;
                // The view item may still be null during construction and deserialization; in that
                // case only the backing field is stored.
                if (_directorySubItem != null)
                {
                    _directorySubItem.DoesNotExistInDco = value;
                }
            }
        }

        /// <summary>
        /// Ist der key = DocumentType im DCO zugreifbar.
        /// </summary>
        [JsonIgnore]
        public bool RealityDeviationDcoDocumentTypeNotAccessible
        {
            get
            {
                return realityDeviationDcoDocumentTypeNotAccessible;
            }
            // Same mirroring pattern as the other deviation flags, here onto CannotAccessInDco.
            set
            {
                realityDeviationDcoDocumentTypeNotAccessible = value;
                if (_directorySubItem != null)
                {
                    _directorySubItem.CannotAccessInDco = value;
                }
            }
        }

        /// <summary>
        /// Existiert das Verzeichnis im FileSystem.
        /// </summary>
        [JsonIgnore]
        public bool RealityDeviationDirectoryNotAvailable
        {
            get
            {
                return realityDeviationDirectoryNotAvailable;
            }
            // Written by PostDeserialisationSetup from a directory-existence check and mirrored
            // onto DoesNotExistInFs.
            set
            {
                realityDeviationDirectoryNotAvailable = value;
                if (_directorySubItem != null)
                {
                    _directorySubItem.DoesNotExistInFs = value;
                }
            }
        }

        /// <summary>
        /// Ist das Verzeichnis zugreifbar.
        /// </summary>
        [JsonIgnore]
        public bool RealityDeviationDirectoryNotAccessible
        {
            get
            {
                return realityDeviationDirectoryNotAccessible;
            }
            // Same mirroring pattern, here onto CannotAccessInFs.
            set
            {
                realityDeviationDirectoryNotAccessible = value;
                if (_directorySubItem != null)
                {
                    _directorySubItem.CannotAccessInFs = value;
                }
            }
        }

        /// <summary>
        /// Default ctor.
        /// </summary>
        public DocumentTypeSubfolder()
        {
            // The Debug lines mark entry and exit in the detail log. At this point no view item is
            // linked, so clearing the limits only resets the backing fields. The lists and
            // statistics stay null until one of the setup methods has run.
            Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=CTOR_ENTRY");
            RealityDeviationClearLimits();
            Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=CTOR_EXIT");
        }

        /// <summary>
        /// ctor for new dtm with default config (like post first deserilisation).
        /// </summary>
        public void PostCreationSetup()
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                // Creates empty collections and zeroed statistics; anything gathered earlier is
                // dropped. This must run before any counting method or the first DirectorySubItem
                // assignment, because these dereference the collections and the statistics.
                DocumentsInProgress = new List<DocumentInProgress>();
                FolderStatistics = new FolderStatistics();
                DocumentStateHistory = new List<DocumentStateTransition>();
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception e)
            {
                // The failure is logged and then rethrown with `throw;`, so the caller still sees
                // the original exception and its stack trace.
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(e, "Rethrown Exception");

                throw;
            }
        }

        /// <summary>
        /// Initialisiere die dtm and check path.
        /// </summary>
        /// <param name="parent">Parent folder.</param>
        public void PostDeserialisationSetup(ClientFolder parent)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                // Runs after JSON loading, because the collections and statistics are JsonIgnore
                // and therefore still null at that point.
                DocumentsInProgress = new List<DocumentInProgress>();
                FolderStatistics = new FolderStatistics();
                DocumentStateHistory = new List<DocumentStateTransition>();
                // Parent must be assigned before FullPath is read below, because FullPath only
                // combines rel_path when a parent with a full path is present.
                Parent = parent;
                // The cache service comes from the parent's own parent. When it is absent, the
                // plain file-system check is used instead. Only the DirectoryNotAvailable flag is
                // refreshed here; the other three deviation flags keep their current values.
                IDriveMappingCacheService? cacheService = parent.Parent?.DriveMappingCacheService;
                if (cacheService != null)
                {
                    RealityDeviationDirectoryNotAvailable = !cacheService.DirectoryExists(FullPath);
                }
                else
                {
                    // Directory.Exists returns false for a null path, so a folder that has neither
                    // rel_path nor abs_path is marked as not available.
                    RealityDeviationDirectoryNotAvailable = !System.IO.Directory.Exists(FullPath);
                }
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception e)
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(e, "Rethrown Exception");

                // The exception is rethrown after logging, so a single bad subfolder aborts the
                // caller's setup loop unless the caller catches it.
                throw;
            }
        }

        /// <summary>
        /// Der relative Pfad oder null. (Kann erst aufgerufen werden wenn ParentFolder gesetzt ist.)
        /// </summary>
        [JsonPropertyName("rel_path")]
        public string? RelativePathInsideClientFolder { get; set; }

        /// <summary>
        /// Der absolute Pfad oder null. (Kann erst aufgerufen werden wenn ParentFolder gesetzt ist.)
        /// </summary>
        [JsonPropertyName("abs_path")]
        public string? AbsolutePathOutsideClientFolder { get; set; }

        /// <summary>
        /// Beschreibt die Dateien im Folder überhaupt einen Job beinhalten (d.h. nur der Job wird hochgeladen).
        /// </summary>
        [JsonPropertyName("contains_job")]
        public bool ContainsJob { get; set; }

        /// <summary>
        /// Beschreibt ob die Dateien im Folder von einer speziellen Fremdsoftware erzeugt wurden.
        /// </summary>
        [JsonPropertyName("is_neue_personalakte_fault")]
        public bool IsNeuePersonalakteFault { get; set; }

        /// <summary>
        /// Der kormplette Pfad im File-System oder null.
        /// </summary>
        [JsonIgnore]
        public string? FullPath
        {
            // The relative path wins over the absolute one. For example, a parent full path of
            // C:\In with rel_path A gives C:\In\A. With no usable parent or no rel_path, abs_path
            // is returned as it stands, and with neither the result is null. Path.Combine returns
            // the second part alone when that part is rooted.
            get
            {
                string? returnValue = null;

                if (Parent != null && !string.IsNullOrEmpty(Parent.FullPath) && !string.IsNullOrEmpty(RelativePathInsideClientFolder))
                {
                    returnValue = System.IO.Path.Combine(Parent.FullPath, RelativePathInsideClientFolder);
                }
                else if (!string.IsNullOrEmpty(AbsolutePathOutsideClientFolder))
                {
                    returnValue = AbsolutePathOutsideClientFolder;
                }

                return returnValue;
            }
        }

        /// <summary>
        /// Aktualisiere Upload-Status und Folder-Name und Follder-Icon anhand von FolderStatistics.
        /// </summary>
        public void UpdateDirectorySubItem()
        {
            // Does nothing without a linked view item. Otherwise it derives every view flag from
            // the four counters: pending, fatal, warning and succeeded.
            if (DirectorySubItem != null)
            {
                // The status text is whatever FolderStatistics.ToString produces for the current
                // counts.
                DirectorySubItem.FolderState = FolderStatistics.ToString();
                DirectorySubItem.IsUploadPending = FolderStatistics.PendingDocumentsCount != 0;
                // Pure success needs no pending and no fatal document and at least one success.
                // Example: pending 0, fatal 1, succeeded 3 gives false here, while SuccessAny and
                // WithErrors below are both true.
                DirectorySubItem.IsUploadWithSuccess = FolderStatistics.PendingDocumentsCount == 0 && FolderStatistics.FatalFailedDocumentsCount == 0 && FolderStatistics.SucceededDocumentsCount != 0;
                DirectorySubItem.IsUploadWithSuccessAny = FolderStatistics.PendingDocumentsCount == 0 && FolderStatistics.SucceededDocumentsCount != 0;
                DirectorySubItem.IsUploadWithErrors = FolderStatistics.PendingDocumentsCount == 0 && FolderStatistics.FatalFailedDocumentsCount != 0;
                DirectorySubItem.UploadCountWithErrors = FolderStatistics.FatalFailedDocumentsCount;
                DirectorySubItem.UploadCountWithSuccess = FolderStatistics.SucceededDocumentsCount;
                // Warnings, like errors, are only flagged once nothing is pending anymore; the
                // warning count itself is passed on at all times.
                DirectorySubItem.IsUploadWithWarnings = FolderStatistics.PendingDocumentsCount == 0 && FolderStatistics.DocumentsWithWarningCount != 0;
                DirectorySubItem.UploadCountWithWarnings = FolderStatistics.DocumentsWithWarningCount;
                // Only set when every other counter is zero and at least one "nothing to upload"
                // event was counted, so it never shows together with success, error or warning.
                DirectorySubItem.NoDocumentsToUpload = FolderStatistics.PendingDocumentsCount == 0
                    && FolderStatistics.FatalFailedDocumentsCount == 0
                    && FolderStatistics.DocumentsWithWarningCount == 0
                    && FolderStatistics.SucceededDocumentsCount == 0
                    && FolderStatistics.NoDocumentsToUploadCount != 0;
            }
        }

        /// <summary>
        /// Verlauf der Dokumenten-Status in diesem Dokumenttyp-Ordner.
        /// </summary>
        [JsonIgnore]
        public List<DocumentStateTransition> DocumentStateHistory { get; private set; }

        /// <summary>
        /// Erfassen (im ParentFolder und bei sich selbst) dass für das Package die Anzahl der nicht vorhandenen documents um 1 erhöht wurde, und melde dem ViewModel.
        /// </summary>
        public void NoDocumentsToUpload()
        {
            // Records no history entry. It increments the parent's counter and this folder's
            // counter, then refreshes the view.
            Parent?.NoDocumentsToUpload();
            FolderStatistics.NoDocumentsToUploadCount++;

            UpdateDirectorySubItem();
        }

        /// <summary>
        /// Erfassen (im ParentFolder und bei sich selbst) eines neuen Dokuments mit Status Pending, und melde dem ViewModel.
        /// </summary>
        /// <param name="documentLabel">Für Reporting: Dokumentlabel = Prefix + Dateiname.</param>
        public void NewDocumentPending(string documentLabel)
        {
            // Order used by all status methods: history entry first, then the parent counter, then
            // this folder's counter, then the view refresh. DocumentStateHistory must exist
            // already, so setup must have run.
            DocumentStateHistory.Add(new DocumentStateTransition(documentLabel, DocumentStateTransition.DocumentStateEnum.WaitForUpload, null));
            Parent?.NewDocumentPending();
            FolderStatistics.PendingDocumentsCount++;

            UpdateDirectorySubItem();
        }

        /// <summary>
        /// Aktualisiere Dokumenten-Status von Pending auf Success im ParentFolder und bei sich selbst sowie im ViewModel.
        /// </summary>
        public void PendingDocumentSucceeded(string documentLabel)
        {
            // Moves one document from pending to succeeded at both levels; for example, pending 2
            // and succeeded 0 become pending 1 and succeeded 1. This only balances if
            // NewDocumentPending was called for the same document before.
            DocumentStateHistory.Add(new DocumentStateTransition(documentLabel, DocumentStateTransition.DocumentStateEnum.UploadSucceeded, null));
            Parent?.PendingDocumentSucceeded();
            FolderStatistics.PendingDocumentsCount--;
            FolderStatistics.SucceededDocumentsCount++;

            UpdateDirectorySubItem();
        }

        /// <summary>
        /// Aktualisiere Dokumenten-Status von Pending auf Fatal Failed im ParentFolder und bei sich selbst sowie im ViewModel.
        /// </summary>
        /// <param name="documentLabel">Für Reporting: Dokumentlabel = Prefix + Dateiname.</param>
        /// <param name="furtherDetails">Als Text im Log-File.</param>
        /// <param name="furtherDetailsForNotifyIcon">Kann leer sein, dann wird furtherDetails benutzt, sonst als Text im Notify-Icon.</param>
        public void PendingDocumentFailedFatal(string documentLabel, string furtherDetails, string furtherDetailsForNotifyIcon)
        {
            // The history entry keeps the log detail text. The counters move one document from
            // pending to fatal.
            DocumentStateHistory.Add(new DocumentStateTransition(documentLabel, DocumentStateTransition.DocumentStateEnum.UploadFailedFatal, furtherDetails));
            Parent?.PendingDocumentFailedFatal();
            FolderStatistics.PendingDocumentsCount--;
            FolderStatistics.FatalFailedDocumentsCount++;

            // The view model is reached through Parent.Parent without null checks, so both levels
            // must be set. The balloon is only shown while the application sits in the tray.
            if (Parent.Parent.ViewModel != null && Parent.Parent.ViewModel.IsInTray)
            {
                // An empty or null tray text falls back to the log detail, so the balloon never
                // shows an empty message when details exist.
                if (string.IsNullOrEmpty(furtherDetailsForNotifyIcon))
                {
                    furtherDetailsForNotifyIcon = furtherDetails;
                }
                Parent.Parent.ViewModel.NotifyIcon.BalloonTipTitle = documentLabel;
                Parent.Parent.ViewModel.NotifyIcon.BalloonTipText = furtherDetailsForNotifyIcon;
                // NotifyIcon.ShowBalloonTip takes its timeout in milliseconds.
                Parent.Parent.ViewModel.NotifyIcon.ShowBalloonTip(500);
            }

            UpdateDirectorySubItem();
        }

        /// <summary>
        /// Aktualisiere Dokumenten-Status von Pending auf Fatal für einen einzelnen Chunk aus einem Document im ParentFolder und bei sich selbst sowie im ViewModel.
        /// </summary>
        /// <param name="documentLabel">Für Reporting: Dokumentlabel = Prefix + Dateiname.</param>
        /// <param name="furtherDetails">Als Text im Log-File.</param>
        /// <param name="furtherDetailsForNotifyIcon">Kann leer sein, dann wird furtherDetails benutzt, sonst als Text im Notify-Icon.</param>
        public void PendingDocumentFailedFatalPartially(string documentLabel, string furtherDetails, string furtherDetailsForNotifyIcon)
        {
            // Records its own partial-failure state in the history. The counters, however, treat
            // it exactly like a full fatal failure, both here and in the parent.
            DocumentStateHistory.Add(new DocumentStateTransition(documentLabel, DocumentStateTransition.DocumentStateEnum.UploadFailedFatalPartially, furtherDetails));
            Parent?.PendingDocumentFailedFatal();
            FolderStatistics.PendingDocumentsCount--;
            FolderStatistics.FatalFailedDocumentsCount++;

            if (Parent.Parent.ViewModel != null && Parent.Parent.ViewModel.IsInTray)
            {
                if (string.IsNullOrEmpty(furtherDetailsForNotifyIcon))
                {
                    furtherDetailsForNotifyIcon = furtherDetails;
                }
                Parent.Parent.ViewModel.NotifyIcon.BalloonTipTitle = documentLabel;
                Parent.Parent.ViewModel.NotifyIcon.BalloonTipText = furtherDetailsForNotifyIcon;
                Parent.Parent.ViewModel.NotifyIcon.ShowBalloonTip(500);
            }

            UpdateDirectorySubItem();
        }

        /// <summary>
        /// Aktualisiere Dokumenten-Status von Pending auf Fatal für (den letzten) Chunks aus einem Document weil das löschen bzw. wegverschieben fehlschlug im ParentFolder und bei sich selbst sowie im ViewModel.
        /// </summary>
        /// <param name="documentLabel">Für Reporting: Dokumentlabel = Prefix + Dateiname.</param>
        /// <param name="furtherDetails">Als Text im Log-File sowie im Notify-Icon.</param>
        public void PendingDocumentDeleteOrMoveFailed(string documentLabel, string furtherDetails)
        {
            // The history records a successful upload whose move or delete failed. The counters
            // still count it as fatal at both levels, so the folder shows an error.
            DocumentStateHistory.Add(new DocumentStateTransition(documentLabel, DocumentStateTransition.DocumentStateEnum.UploadSucceededButMoveOrDeleteFailed, furtherDetails));
            Parent?.PendingDocumentFailedFatal();
            FolderStatistics.PendingDocumentsCount--;
            FolderStatistics.FatalFailedDocumentsCount++;

            // There is only one detail text here, so it serves both the log entry and the balloon
            // without any fallback.
            if (Parent.Parent.ViewModel != null && Parent.Parent.ViewModel.IsInTray)
            {
                Parent.Parent.ViewModel.NotifyIcon.BalloonTipTitle = documentLabel;
                Parent.Parent.ViewModel.NotifyIcon.BalloonTipText = furtherDetails;
                Parent.Parent.ViewModel.NotifyIcon.ShowBalloonTip(500);
            }

            UpdateDirectorySubItem();
        }

        /// <summary>
        /// Erfassen (im ParentFolder und bei sich selbst) eines neuen Dokuments mit Upload nicht möglich, und melde dem ViewModel.
        /// </summary>
        /// <param name="documentLabel">Für Reporting: Dokumentlabel = Prefix + Dateiname.</param>
        /// <param name="furtherDetails">Als Text im Log-File sowie im Notify-Icon.</param>
        public void NewDocumentUploadNotPossible(string documentLabel, string furtherDetails)
        {
            // Pending is left unchanged: the document goes straight into the fatal count. It is
            // still recorded in the history as a fatal upload failure.
            DocumentStateHistory.Add(new DocumentStateTransition(documentLabel, DocumentStateTransition.DocumentStateEnum.UploadFailedFatal, furtherDetails));
            Parent?.NewDocumentUploadNotPossible();
            FolderStatistics.FatalFailedDocumentsCount++;

            if (Parent.Parent.ViewModel != null && Parent.Parent.ViewModel.IsInTray)
            {
                Parent.Parent.ViewModel.NotifyIcon.BalloonTipTitle = documentLabel;
                Parent.Parent.ViewModel.NotifyIcon.BalloonTipText = furtherDetails;
                Parent.Parent.ViewModel.NotifyIcon.ShowBalloonTip(500);
            }

            UpdateDirectorySubItem();
        }

        /// <summary>
        /// Aktualisiere Dokumenten-Status von Pending auf Job-TimeOut im ParentFolder und bei sich selbst sowie im ViewModel.
        /// </summary>
        /// <param name="documentLabel">Für Reporting: Dokumentlabel = Prefix + Dateiname.</param>
        /// <param name="furtherDetails">Als Text im Log-File.</param>
        /// <param name="furtherDetailsForNotifyIcon">Kann leer sein, dann wird furtherDetails benutzt, sonst als Text im Notify-Icon.</param>
        public void PendingDocumentJobTimeOut(string documentLabel, string furtherDetails, string furtherDetailsForNotifyIcon)
        {
            // A job time-out counts as a warning rather than a fatal failure, yet it still raises
            // a tray balloon, with the same fallback from the tray text to the log text.
            Parent?.PendingDocumentJobTimeOut();
            FolderStatistics.PendingDocumentsCount--;
            FolderStatistics.DocumentsWithWarningCount++;

            if (Parent.Parent.ViewModel != null && Parent.Parent.ViewModel.IsInTray)
            {
                if (string.IsNullOrEmpty(furtherDetailsForNotifyIcon))
                {
                    furtherDetailsForNotifyIcon = furtherDetails;
                }
                Parent.Parent.ViewModel.NotifyIcon.BalloonTipTitle = documentLabel;
                Parent.Parent.ViewModel.NotifyIcon.BalloonTipText = furtherDetailsForNotifyIcon;
                Parent.Parent.ViewModel.NotifyIcon.ShowBalloonTip(500);
            }

            UpdateDirectorySubItem();
        }

        /// <summary>
        /// Aktualisiere Dokumenten-Status von Pending auf Canceled by user im ParentFolder und bei sich selbst sowie im ViewModel.
        /// </summary>
        /// <param name="documentLabel">Für Reporting: Dokumentlabel = Prefix + Dateiname.</param>
        public void PendingDocumentCanceledByUser(string documentLabel)
        {
            // Cancellation counts as a warning and shows no balloon. The parent uses one shared
            // counter method for user, logout and silent-update cancellations.
            DocumentStateHistory.Add(new DocumentStateTransition(documentLabel, DocumentStateTransition.DocumentStateEnum.UploadCanceledByUser, null));
            Parent?.PendingDocumentCanceledByUserOrLogoutOrSilentUpdate();
            FolderStatistics.PendingDocumentsCount--;
            FolderStatistics.DocumentsWithWarningCount++;

            UpdateDirectorySubItem();
        }

        /// <summary>
        /// Aktualisiere Dokumenten-Status von Pending auf Canceled by logout im ParentFolder und bei sich selbst sowie im ViewModel.
        /// </summary>
        /// <param name="documentLabel">Für Reporting: Dokumentlabel = Prefix + Dateiname.</param>
        public void PendingDocumentCanceledByLogout(string documentLabel)
        {
            DocumentStateHistory.Add(new DocumentStateTransition(documentLabel, DocumentStateTransition.DocumentStateEnum.UploadCanceledByLogout, null));
            Parent?.PendingDocumentCanceledByUserOrLogoutOrSilentUpdate();
            FolderStatistics.PendingDocumentsCount--;
            FolderStatistics.DocumentsWithWarningCount++;

            UpdateDirectorySubItem();
        }

        /// <summary>
        /// Aktualisiere Dokumenten-Status von Pending auf Canceled by silent update im ParentFolder und bei sich selbst sowie im ViewModel.
        /// </summary>
        /// <param name="documentLabel">Für Reporting: Dokumentlabel = Prefix + Dateiname.</param>
        public void PendingDocumentCanceledBySilentUpdate(string documentLabel)
        {
            // Counted the same way as the other cancellations: one document moves from pending to
            // warning at both levels.
            Parent?.PendingDocumentCanceledByUserOrLogoutOrSilentUpdate();
            FolderStatistics.PendingDocumentsCount--;
            FolderStatistics.DocumentsWithWarningCount++;

            UpdateDirectorySubItem();
        }

        /// <summary>
        /// Aktualisiere Dokumenten-Status von Pending auf Canceled partially by logout im ParentFolder und bei sich selbst sowie im ViewModel.
        /// </summary>
        /// <param name="documentLabel">Für Reporting: Dokumentlabel = Prefix + Dateiname.</param>
        public void PendingDocumentCanceledPartiallyByLogout(string documentLabel)
        {
            // Partial cancellation by logout uses its own parent method but moves the same local
            // counters as a full cancellation.
            DocumentStateHistory.Add(new DocumentStateTransition(documentLabel, DocumentStateTransition.DocumentStateEnum.UploadCanceledPartiallyByLogout, null));
            Parent?.PendingDocumentCanceledPartiallyByLogout();
            FolderStatistics.PendingDocumentsCount--;
            FolderStatistics.DocumentsWithWarningCount++;

            UpdateDirectorySubItem();
        }

        /// <summary>
        /// Records a recoverable failure at both levels. The pending count stays unchanged, so the
        /// view keeps IsUploadPending true; for example, pending 1 stays 1 and recoverable-failed
        /// goes from 0 to 1.
        /// </summary>
        public void PendingDocumentFailedRecoverable(string documentLabel)
        {
            DocumentStateHistory.Add(new DocumentStateTransition(documentLabel, DocumentStateTransition.DocumentStateEnum.UploadFailedRecoverable, null));
            Parent?.PendingDocumentFailedRecoverable();
            FolderStatistics.RecoverableFailedDocumentsCount++;

            UpdateDirectorySubItem();
        }

        /// <summary>
        /// Statistik für alle Uploads unter diesem Ordner.
        /// </summary>
        [JsonIgnore]
        public FolderStatistics FolderStatistics { get; private set; }

        /// <summary>
        /// Backing store für die DirectorySubItem.
        /// </summary>
        private ViewModel.DirectorySubItem _directorySubItem;

        /// <summary>
        /// Das korrespondierendes Ordner-Eintrag im ViewModel.
        /// </summary>
        [JsonIgnore]
        public ViewModel.DirectorySubItem DirectorySubItem
        {
            // Linking an item immediately pushes the current statistics to it. A non-null item
            // therefore needs FolderStatistics to exist, which means setup must have run before.
            get
            {
                return _directorySubItem;
            }
            set
            {
                _directorySubItem = value;
                UpdateDirectorySubItem();
            }
        }

        /// <summary>
        /// Der Parent Folder des Verzeichnisses.
        /// </summary>
        [JsonIgnore]
        public ClientFolder Parent { get; set; }

        /// <summary>
        /// Der DCO Document-Type benutzt im PROTOCOL_ENTRY oder null oder empty wenn nicht vorhanden.
        /// </summary>
        [JsonPropertyName("dco_document_type")]
        public DocumentType? DocumentType { get; set; }

        /// <summary>
        /// Alle documents im Ordner.
        /// </summary>
        [JsonIgnore]
        public List<DocumentInProgress> DocumentsInProgress { get; private set; }

        /// <summary>
        /// Füge die im Verzeichnis vorhandenen Dokumente als DocumentInProgress hinzu.
        /// </summary>
        /// <param name="totalfileNames">Alle zu ladenden Document-Labels total.</param>
        /// <param name="excludedPrefixes">Alle zu ignorierenden Document-Labels.</param>
        /// <returns>Enthält die neu hinzugefügten DocumentInProgress.</returns>
        /// <exception cref="Exception">Wirft eine Exception wenn unnerwartete Dinge passieren.</exception>
        private List<DocumentInProgress> TryAddStandardDocumentsInProgress(string[] totalfileNames, string excludedPrefixes)
        {
            // Standard path: every file not yet tracked becomes one entry. ZIP files are unpacked
            // first and kept out of the returned list when they are empty or fail.
            Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY totalFileNames=[{string.Join(",", totalfileNames)}]");
            try
            {
                List<DocumentInProgress> addedDocumentsInProgress = new List<DocumentInProgress>();
                // Collects the names of entries still counted as active. Entries in a finished,
                // canceled or terminal job state are left out, so a file with such a state that is
                // still in the folder is picked up again as a new entry. Entries in
                // UploadNotPossible are not left out, so those files are not retried.
                string[] fileNamesInProgress = DocumentsInProgress.Where(d => d.DocumentState != DocumentInProgress.DocumentStateEnum.FileDeletedOrMoved
                &&
                    d.DocumentState != DocumentInProgress.DocumentStateEnum.UploadCanceledByUser
                &&
                    d.DocumentState != DocumentInProgress.DocumentStateEnum.UploadCanceledByLogout
                &&
                    d.DocumentState != DocumentInProgress.DocumentStateEnum.UploadCanceledPartiallyByLogout
                &&
                    d.DocumentState != DocumentInProgress.DocumentStateEnum.UploadCanceledBySilentUpdate
                &&
                    d.DocumentState != DocumentInProgress.DocumentStateEnum.JobProtocolEntriesSuccess
                &&
                    d.DocumentState != DocumentInProgress.DocumentStateEnum.JobGetStatusSucceeded
                &&
                    d.DocumentState != DocumentInProgress.DocumentStateEnum.JobProtocolEntriesError
                &&
                    d.DocumentState != DocumentInProgress.DocumentStateEnum.JobGetStatusFailed
                &&
                    d.DocumentState != DocumentInProgress.DocumentStateEnum.JobTimeOut
                ).Select(d => d.FileName).ToArray();
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=CHECKPOINT1 fileNamesInProgress=[{string.Join(",", fileNamesInProgress)}]");
                // Except is a set difference that also removes duplicate names. Example: totals
                // [a.pdf, b.zip, b.zip] with a.pdf active gives one new entry, for b.zip. The
                // standard path passes false to the constructor; the job path passes true.
                totalfileNames.ToList().Except(fileNamesInProgress).ToList().Select(f => new DocumentInProgress(f, false)).ToList().ForEach(d =>
                {
                    Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ENTRY archiveOrFile={d.FileName}");
                    d.Parent = this;
                    // ZIP-Dateien ohne Inhalt erzeugen nur unnötigen Upload.
                    bool addToDocumentSummary = true;
                    // Case-insensitive comparison under the current culture, so names like
                    // REPORT.ZIP are treated as archives too.
                    if (d.FileName.EndsWith(".zip", StringComparison.CurrentCultureIgnoreCase))
                    {
                        try
                        {
                            d.TryAddZipContentInProgress(excludedPrefixes);
                            // An archive without usable content is kept in DocumentsInProgress, so
                            // later scans do not process it again unless its state is one of the
                            // excluded ones. It is not returned, so nothing gets uploaded for it.
                            if (d.ZipContentInProgress.Count == 0)
                            {
                                DocumentsInProgress.Add(d);
                                addToDocumentSummary = false;
                                // Directory.Delete kann eine Exception erzeugen, von daher mit try-catch abfangen.
                                try
                                {
                                    if (!string.IsNullOrEmpty(d.TempPathOfZipContent))
                                    {
                                        if (System.IO.Directory.Exists(d.TempPathOfZipContent))
                                        {
                                            Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=Directory.Delete dir={d.TempPathOfZipContent}");
                                            // Removes the extracted temp folder recursively. A
                                            // failure here is only logged, so leftover temp data
                                            // never blocks the scan.
                                            System.IO.Directory.Delete(d.TempPathOfZipContent, true);
                                            Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=Directory.Delete");
                                        }
                                    }
                                }
                                catch (Exception subE)
                                {
                                    Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ABORT behaviour=IGNORE");
                                    Logger.Details.Error(subE, "Ignored Exception");
                                }

                            }
                        }
                        catch (System.IO.IOException ioEx)
                        {
                            // On an I/O error the entry is neither stored nor returned, so the
                            // next scan tries the same file again.
                            Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=IGNORE_CASE exception={ioEx}");
                            addToDocumentSummary = false;
                        }
                        catch (InvalidOperationException e)
                        {
                            // The exception message becomes the entry's detail text. Since the
                            // entry is stored as UploadNotPossible, later scans do not retry the
                            // file.
                            Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=ERROR_CASE exception={e}");
                            d.FurtherDetails = e.Message;
                            d.DocumentState = DocumentInProgress.DocumentStateEnum.UploadNotPossible;
                            DocumentsInProgress.Add(d);
                            addToDocumentSummary = false;
                        }
                        catch (Exception e)
                        {
                            Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=ERROR_CASE exception={e}");
                            // Any other extraction error stores the generic extraction-failure
                            // resource text; the empty string is used if that resource is null.
                            d.FurtherDetails = Resources.ErrorTextExtractZipFile ?? "";
                            d.DocumentState = DocumentInProgress.DocumentStateEnum.UploadNotPossible;
                            DocumentsInProgress.Add(d);
                            addToDocumentSummary = false;
                        }
                    }

                    // Only entries that passed every check are both stored and returned; the
                    // caller uploads from the returned list.
                    if (addToDocumentSummary)
                    {
                        DocumentsInProgress.Add(d);
                        addedDocumentsInProgress.Add(d);
                    }
                    Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=SCOPE_EXIT");
                });
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT addedDocumentsInProgress=[{string.Join(",", addedDocumentsInProgress.Select(a => a.FileName))}]");
                return addedDocumentsInProgress;
            }
            catch (Exception e)
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT");
                Logger.Details.Error(e, "Rethrown Exception");

                throw;
            }
        }

        /// <summary>
        /// Füge die im Verzeichnis vorhandenen Dokumente als DocumentInProgress hinzu.
        /// </summary>
        /// <param name="totalfileNames">Alle zu ladenden Document-Labels total.</param>
        /// <param name="excludedPrefixes">Alle zu ignorierenden Document-Labels.</param>
        /// <returns>Enthält die neu hinzugefügten DocumentInProgress.</returns>
        /// <exception cref="Exception">Wirft eine Exception wenn unnerwartete Dinge passieren.</exception>
        private List<DocumentInProgress> TryAddJobDocumentsInProgress(string[] totalfileNames, string excludedPrefixes)
        {
            // Job path: only ZIP archives are accepted and are split into chunks. Any other file
            // in the folder is recorded as not uploadable.
            Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY totalFileNames=[{string.Join(",", totalfileNames)}]");
            try
            {
                List<DocumentInProgress> addedDocumentsInProgress = new List<DocumentInProgress>();
                string[] fileNamesInProgress = DocumentsInProgress.Where(d => d.DocumentState != DocumentInProgress.DocumentStateEnum.FileDeletedOrMoved
                &&
                    d.DocumentState != DocumentInProgress.DocumentStateEnum.UploadCanceledByUser
                &&
                    d.DocumentState != DocumentInProgress.DocumentStateEnum.UploadCanceledByLogout
                &&
                    d.DocumentState != DocumentInProgress.DocumentStateEnum.UploadCanceledPartiallyByLogout
                &&
                    d.DocumentState != DocumentInProgress.DocumentStateEnum.UploadCanceledBySilentUpdate
                &&
                    d.DocumentState != DocumentInProgress.DocumentStateEnum.JobProtocolEntriesSuccess
                &&
                    d.DocumentState != DocumentInProgress.DocumentStateEnum.JobGetStatusSucceeded
                &&
                    d.DocumentState != DocumentInProgress.DocumentStateEnum.JobProtocolEntriesError
                &&
                    d.DocumentState != DocumentInProgress.DocumentStateEnum.JobGetStatusFailed
                &&
                    d.DocumentState != DocumentInProgress.DocumentStateEnum.JobTimeOut
                ).Select(d => d.FileName).ToArray();
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=CHECKPOINT1 fileNamesInProgress=[{string.Join(",", fileNamesInProgress)}]");

                // nur ZIPs von den filenames aus dem Folder:
                var archivesNotInProgress = totalfileNames.Where(s => s.EndsWith(".zip", StringComparison.CurrentCultureIgnoreCase)).ToList().Except(fileNamesInProgress).ToList();
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=CHECKPOINT2 archivesNotInProgress=[{string.Join(",", archivesNotInProgress)}]");
                var newArchivesInProgress = archivesNotInProgress.Select(f => new DocumentInProgress(f, true)).ToList();
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=CHECKPOINT3 newArchivesInProgress=[{string.Join(",", newArchivesInProgress.Select(a => a.FileName))}]");
                newArchivesInProgress.ForEach(d =>
                {
                    Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ENTRY archive={d.FileName}");
                    d.Parent = this;
                    bool addToDocumentSummary = true;
                    try
                    {
                        // Chunk extraction follows the same error handling as the standard path:
                        // an I/O error is retried on the next scan, and other errors mark the
                        // entry UploadNotPossible.
                        d.TryAddChunksInProgress(excludedPrefixes);
                    }
                    catch (System.IO.IOException ioEx)
                    {
                        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=IGNORE_CASE exception={ioEx}");
                        addToDocumentSummary = false;
                    }
                    catch (InvalidOperationException e)
                    {
                        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=ERROR_CASE exception={e}");
                        d.FurtherDetails = e.Message;
                        d.DocumentState = DocumentInProgress.DocumentStateEnum.UploadNotPossible;
                        DocumentsInProgress.Add(d);
                        addToDocumentSummary = false;
                    }
                    catch (Exception e)
                    {
                        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=ERROR_CASE exception={e}");
                        d.FurtherDetails = Resources.ErrorTextExtractZipFile ?? "";
                        d.DocumentState = DocumentInProgress.DocumentStateEnum.UploadNotPossible;
                        DocumentsInProgress.Add(d);
                        addToDocumentSummary = false;
                    }

                    if (addToDocumentSummary)
                    {
                        DocumentsInProgress.Add(d);
                        addedDocumentsInProgress.Add(d);
                    }
                    Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=SCOPE_EXIT");
                });

                // nur files die keine ZIPs sind, diese können nicht hochgeladen werden:
                var filesNotArchiveAndNotInProgress = totalfileNames.Where(s => !s.EndsWith(".zip", StringComparison.CurrentCultureIgnoreCase)).ToList().Except(fileNamesInProgress).ToList();
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=CHECKPOINT filesNotArchiveAndNotInProgress=[{string.Join(",", filesNotArchiveAndNotInProgress)}]");
                var newFilesNotArchiveInProgress = filesNotArchiveAndNotInProgress.Select(f => new DocumentInProgress(f, true)).ToList();
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=CHECKPOINT newFilesNotArchiveInProgress=[{string.Join(",", newFilesNotArchiveInProgress.Select(a => a.FileName))}]");
                newFilesNotArchiveInProgress.ForEach(d =>
                {
                    Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ENTRY file={d.FileName} --> Upload not possible.");
                    d.Parent = this;
                    // The generic resource text becomes the detail, and the entry is stored in
                    // UploadNotPossible without any upload attempt.
                    d.FurtherDetails = Resources.ErrorTextNotArchiveFileInXmlFolder ?? "";
                    d.DocumentState = DocumentInProgress.DocumentStateEnum.UploadNotPossible;
                    DocumentsInProgress.Add(d);
                });
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT addedDocumentsInProgress=[{string.Join(",", addedDocumentsInProgress.Select(a => a.FileName))}]");
                return addedDocumentsInProgress;
            }
            catch (Exception e)
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT");

                Logger.Details.Error(e, "Rethrown Exception");
                throw;
            }
        }

        /// <summary>
        /// Lese (neue) Document-Dateien aus den Folders und füge die neuen Document in die Liste DocumentsInProgress ein.
        /// </summary>
        /// <param name="totalfileNames">Dokument-Namen vom Folder.</param>
        /// <param name="jobDetection">Statische zuordnung der Dokumente oder sub-string 'Job' im Dokumentennamen als Dynamik.</param>
        /// <param name="excludedPrefixes">Gibt Files an die nicht verarbeitet werden sollen, z.B. weil sie von der neuen Personalakte produziert werden.</param>
        /// <returns>Liste aller neu gefundenen Dokumenten.</returns>
        public DocumentInProgress[] TryAddDocumentsInProgress(string[] totalfileNames, string jobDetection, string excludedPrefixes)
        {
            try
            {
                // Static detection uses the configured contains_job flag for the whole folder.
                // Dynamic detection inspects every file individually and sends each name down
                // exactly one of the two paths.
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY totalFileNames=[{string.Join(",", totalfileNames)}] jobDetection={jobDetection}");
                List<DocumentInProgress> addedDocumentsInProgress = new List<DocumentInProgress>();
                if (JobDetermination.IsStatic(jobDetection))
                {
                    if (ContainsJob)
                    {
                        addedDocumentsInProgress = TryAddJobDocumentsInProgress(totalfileNames, excludedPrefixes);
                    }
                    else
                    {
                        addedDocumentsInProgress = TryAddStandardDocumentsInProgress(totalfileNames, excludedPrefixes);
                    }
                }
                else
                {
                    // Each file is checked at its full path, so FullPath must be non-null here,
                    // because Path.Combine throws ArgumentNullException for a null part.
                    var jobDocuments = totalfileNames.Where(n => JobDetermination.FileContainsJob(System.IO.Path.Combine(FullPath, n), jobDetection)).ToArray();
                    addedDocumentsInProgress.AddRange(TryAddJobDocumentsInProgress(jobDocuments, excludedPrefixes));
                    // Whatever is not recognized as a job goes to the standard path. Example:
                    // [a.zip, b.pdf] where only a.zip contains a job gives a.zip chunked and b.pdf
                    // handled as a standard document.
                    var nonJobDocuments = totalfileNames.Except(jobDocuments).ToArray();
                    addedDocumentsInProgress.AddRange(TryAddStandardDocumentsInProgress(nonJobDocuments, excludedPrefixes));
                }
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT addedDocumentsInProgress=[{string.Join(",", addedDocumentsInProgress.Select(a => a.FileName))}]");
                // Returns the new entries of both paths together. Entries stored as not uploadable
                // are not part of it. Any exception is logged and rethrown to the caller.
                return addedDocumentsInProgress.ToArray();
            }
            catch (Exception e)
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT");

                Logger.Details.Error(e, "Rethrown Exception");
                throw;
            }
        }
    }
}
