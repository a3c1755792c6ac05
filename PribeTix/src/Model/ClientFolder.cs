/*
 * Represents one client folder, located either relative to a document repository or at an absolute
 * path, together with the document-type subfolders found or created inside it. A folder loaded
 * from JSON is wired up by PostDeserialisationSetup, and a new one is prepared by
 * PostCreationSetup. One of these must run before the counter methods, because those write to
 * FolderStatistics and only the setup calls create it. Each counter method first forwards the same
 * event to the parent repository, then adjusts this folder's counts and recomputes the status
 * flags on the attached DirectoryItem. Availability flags are likewise mirrored into that
 * DirectoryItem when they are set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization;
using PribeTix.Model.DCO;
using PribeTix.ViewModel;


namespace PribeTix.Model
{
    public class ClientFolder
    { 
        /// <summary>
        /// Set by SetPackageMode: None when file order is not kept, otherwise sorted by date or
        /// alphanumerically.
        /// </summary>
        public enum PackageModeEnum {None, SortAlnum, SortDate}

        /// <summary>
        /// Recomputed from the settings at every setup, which is why it is excluded from JSON.
        /// </summary>
        [JsonIgnore] public PackageModeEnum RealPackageMode { get; set; }
        /// <summary>
        /// Returns true at the first subfolder whose DocumentOfPackageInProgress reports a total
        /// count above zero. Subfolders without one are skipped, and a null or empty list gives
        /// false.
        /// </summary>
        public bool DocumentOfAnyPackageIsInProgress()
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
            bool result = false;
            if (DocumentTypeSubfolders != null)
            {
                foreach (var docTypeSubfolder in DocumentTypeSubfolders)
                {
                    if (docTypeSubfolder.DocumentOfPackageInProgress != null && docTypeSubfolder.DocumentOfPackageInProgress.GetTotalCount() > 0)
                    {
                        result = true;
                        break;
                    }
                }
            }
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            return result;
        }

        /// <summary>
        /// True only while none of the four deviation flags is set, meaning the folder exists and
        /// is accessible both in the file system and on the Dco side.
        /// </summary>
        [JsonIgnore]
        public bool RealityDeviationHasNoLimits
        {
            get 
            {
                return 
                    !RealityDeviationDcoClientNotAvailable &&
                    !RealityDeviationDcoClientNotAccessible && 
                    !RealityDeviationDirectoryNotAvailable && 
                    !RealityDeviationDirectoryNotAccessible;

            }
        }

        /// <summary>
        /// Each deviation flag below keeps its own value. When a DirectoryItem is attached, the
        /// setter also copies the value to the matching DirectoryItem flag. A value set while no
        /// item is attached is not copied when DirectoryItem is assigned later.
        /// </summary>
        bool realityDeviationDcoClientNotAvailable;
        [JsonIgnore]
        public bool RealityDeviationDcoClientNotAvailable
        {
            get
            {
                return realityDeviationDcoClientNotAvailable;
            }
            set
            {
                realityDeviationDcoClientNotAvailable = value;
                if (_directoryItem != null)
                {
                    _directoryItem.DoesNotExistInDco = value;
                }
            }
        }

        bool realityDeviationDcoClientNotAccessible;
        [JsonIgnore]
        public bool RealityDeviationDcoClientNotAccessible
        {
            get
            {
                return realityDeviationDcoClientNotAccessible;
            }
            set
            {
                realityDeviationDcoClientNotAccessible = value;
                if (_directoryItem != null)
                {
                    _directoryItem.CannotAccessInDco = value;
                }
            }
        }

        bool realityDeviationDirectoryNotAvailable;
        [JsonIgnore]
        public bool RealityDeviationDirectoryNotAvailable
        {
            get
            {
                return realityDeviationDirectoryNotAvailable;
            }
            set
            {
                realityDeviationDirectoryNotAvailable = value;
                if (_directoryItem != null)
                {
                    _directoryItem.DoesNotExistInFs = value;
                }
            }
        }



        bool realityDeviationDirectoryNotAccessible;

        [JsonIgnore]
        public bool RealityDeviationDirectoryNotAccessible
        {
            get
            {
                return realityDeviationDirectoryNotAccessible;
            }
            set
            {
                realityDeviationDirectoryNotAccessible = value;
                if (_directoryItem != null)
                {
                    _directoryItem.CannotAccessInFs = value;
                }
            }
        }

        /// <summary>
        /// Resolved against the parent repository's path. It takes precedence over abs_path
        /// whenever both the repository path and this value are present.
        /// </summary>
        [JsonPropertyName("rel_path")]
        public string RelativePathInsideRepository { get; set; }

        /// <summary>
        /// Used only when the relative path cannot be resolved against a repository.
        /// </summary>
        [JsonPropertyName("abs_path")]
        public string AbsolutePathOutsideRepository { get; set; }

        /// <summary>
        /// Gives the repository path combined with the relative path when the parent, its path and
        /// the relative path are all present. Otherwise it gives the absolute path, and otherwise
        /// null. For repository D:\Repo and rel_path ClientA, the result is D:\Repo\ClientA.
        /// </summary>
        public string FullPath
        {
            get
            {
                string result = null;
                if ( Parent != null && 
                     !string.IsNullOrEmpty(Parent.FullPathOfRepository) && 
                     !string.IsNullOrEmpty(this.RelativePathInsideRepository))
                {
                    result = Path.Combine(Parent.FullPathOfRepository,this.RelativePathInsideRepository);
                } 
                else if (!string.IsNullOrEmpty(AbsolutePathOutsideRepository))
                {
                    result = AbsolutePathOutsideRepository;
                }
                return result;
            }
        }

        /// <summary>
        /// Holds runtime counts only. Every setup replaces it with a fresh instance, so counts
        /// start at zero after loading.
        /// </summary>
        [JsonIgnore]
        public FolderStatistics FolderStatistics { get; private set; } 


        /// <summary>
        /// Translates the counters into DirectoryItem flags and does nothing when no item is
        /// attached. Any pending document suppresses the success, error and warning flags. Example:
        /// pending 0, fatal 1 and succeeded 3 give IsUploadWithSuccess false,
        /// IsUploadWithSuccessAny true and IsUploadWithErrors true.
        /// </summary>
        public void UpdateDirectoryItem()
        {
            if (DirectoryItem != null)
            {
                DirectoryItem.IsUploadPending = FolderStatistics.PendingDocumentsCount != 0 ;
                // Full success needs the client to exist and be accessible on the Dco side,
                // nothing pending, no fatal failure and at least one success. Warnings do not
                // block it.
                DirectoryItem.IsUploadWithSuccess =
                    !DirectoryItem.DoesNotExistInDco &&
                    !DirectoryItem.CannotAccessInDco &&
                    FolderStatistics.PendingDocumentsCount == 0 && 
                    FolderStatistics.FatalFailedDocumentsCount == 0 && 
                    FolderStatistics.SucceededDocumentsCount > 0;
                // Same as full success, but fatal failures may sit alongside the successes.
                DirectoryItem.IsUploadWithSuccessAny =
                    !DirectoryItem.DoesNotExistInDco &&
                    !DirectoryItem.CannotAccessInDco &&
                    FolderStatistics.PendingDocumentsCount == 0 && 
                    FolderStatistics.SucceededDocumentsCount > 0;
                // The error and warning counts are copied even while documents are pending; only
                // the boolean flags wait for pending to reach zero.
                DirectoryItem.IsUploadWithErrors = FolderStatistics.PendingDocumentsCount == 0 && FolderStatistics.FatalFailedDocumentsCount   > 0; 
                DirectoryItem.UploadCountWithErrors = FolderStatistics.FatalFailedDocumentsCount ;
                DirectoryItem.UploadCountWithSuccess = FolderStatistics.SucceededDocumentsCount;
                DirectoryItem.IsUploadWithWarnings = FolderStatistics.PendingDocumentsCount == 0 && FolderStatistics.DocumentsWithWarningCount  > 0; 
                DirectoryItem.UploadCountWithWarnings = FolderStatistics.DocumentsWithWarningCount ;
                // Set only when nothing succeeded, failed or warned, nothing is pending, and at
                // least one notice arrived through NoDocumentsToUpload.
                DirectoryItem.NoDocumentsToUpload   =
                    !DirectoryItem.DoesNotExistInDco &&
                    !DirectoryItem.CannotAccessInDco &&
                    FolderStatistics.PendingDocumentsCount == 0 && 
                    FolderStatistics.FatalFailedDocumentsCount == 0 && 
                    FolderStatistics.SucceededDocumentsCount == 0 && 
                    FolderStatistics.DocumentsWithWarningCount == 0 && 
                    FolderStatistics.NoDocumentsToUploadCount > 0;
            }
        }

        /// <summary>
        /// Every counter method below forwards the event to the parent repository first, then
        /// updates this folder's counts, then refreshes the DirectoryItem flags.
        /// </summary>
        public void NoDocumentsToUpload()
        {
            Parent?.NoDocumentsToUpload();
            FolderStatistics.NoDocumentsToUploadCount++;
            UpdateDirectoryItem();
        }

        public void NewDocumentPending()
        {
            Parent?.NewDocumentPending();
            FolderStatistics.PendingDocumentsCount++;
            UpdateDirectoryItem();
        }

        /// <summary>
        /// Moves one document from pending to succeeded. The document must first have been counted
        /// by NewDocumentPending, or the pending count drops below zero.
        /// </summary>
        public void PendingDocumentSucceeded()
        {
            Parent?.PendingDocumentSucceeded();
            FolderStatistics.PendingDocumentsCount--;
            FolderStatistics.SucceededDocumentsCount++;
            UpdateDirectoryItem();
        }


        /// <summary>
        /// Cancellation by user, logout or silent update, partial logout cancellation and job
        /// timeout are all counted the same way: pending goes down by one and warnings go up by
        /// one.
        /// </summary>
        public void PendingDocumentCanceledByUserOrLogoutOrSilentUpdate()
        {
            Parent?.PendingDocumentCanceledByUserOrLogoutOrSilentUpdate();
            FolderStatistics.PendingDocumentsCount--;
            FolderStatistics.DocumentsWithWarningCount++;
            UpdateDirectoryItem();
        }

        public void PendingDocumentCanceledPartiallyByLogout()
        {
            Parent?.PendingDocumentCanceledPartiallyByLogout();
            FolderStatistics.PendingDocumentsCount--;
            FolderStatistics.DocumentsWithWarningCount++;
            UpdateDirectoryItem();
        }

        public void PendingDocumentJobTimeOut()
        {
            Parent?.PendingDocumentJobTimeOut();
            FolderStatistics.PendingDocumentsCount--;
            FolderStatistics.DocumentsWithWarningCount++;
            UpdateDirectoryItem();
        }

        /// <summary>
        /// Moves one document from pending to fatal failures.
        /// </summary>
        public void PendingDocumentFailedFatal()
        {
            Parent?.PendingDocumentFailedFatal();
            FolderStatistics.PendingDocumentsCount--;
            FolderStatistics.FatalFailedDocumentsCount++;
            UpdateDirectoryItem();
        }

        /// <summary>
        /// Counts a fatal failure without touching the pending count, so it suits documents that
        /// were never counted by NewDocumentPending.
        /// </summary>
        public void NewDocumentUploadNotPossible()
        {
            Parent?.NewDocumentUploadNotPossible();
            FolderStatistics.FatalFailedDocumentsCount++;
            UpdateDirectoryItem();
        }

        /// <summary>
        /// Leaves the pending count unchanged, so the document still counts as pending and the
        /// folder shows no final result yet.
        /// </summary>
        public void PendingDocumentFailedRecoverable()
        {
            Parent?.PendingDocumentFailedRecoverable();
            FolderStatistics.RecoverableFailedDocumentsCount++;
            UpdateDirectoryItem();
        }

        private DirectoryItem _directoryItem;

        /// <summary>
        /// The setter only stores the item. Counts reach it on the next UpdateDirectoryItem call,
        /// which reads the Dco flags back from the item itself.
        /// </summary>
        [JsonIgnore()]
        public DirectoryItem DirectoryItem
        {
            get
            {
                return _directoryItem;
            }
            set
            {
                _directoryItem = value;
            }
        }

        /// <summary>
        /// A per-instance lock object kept out of JSON. It is never replaced, so every thread
        /// locking on it uses the same object.
        /// </summary>
        [JsonIgnore()]
        public object DocTypeCacheLock { get; } = new object();   

        public ClientFolder()
        {
            Logger.Details.Debug(this.GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=CTOR_ENTRY");
            Logger.Details.Debug(this.GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=CTOR_EXIT");
        }

        /// <summary>
        /// Prepares a newly created folder: it reads the package mode from the settings and starts
        /// an empty subfolder list and fresh statistics. Unlike PostDeserialisationSetup, it
        /// neither sets Parent nor checks that the directory exists. Exceptions are logged and
        /// rethrown.
        /// </summary>
        public void PostCreationSetup(ISettingsService settingsService)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." +
                                     MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                EditableSettings es = settingsService.GetSettings();
                SetPackageMode(es.KeepOrderOfFiles, es.OrderFilesByDate);
                // Replaces any existing list, so this must run before subfolders are added.
                DocumentTypeSubfolders = new List<DocumentTypeSubfolder>();
                FolderStatistics = new FolderStatistics();
                Logger.Details.Debug(GetType().Name + "." +
                                     MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(ex, "Rethrown Exception");
                throw;
            }
        }

        /// <summary>
        /// orderFilesByDate matters only when keepOrderOfFiles is true: (true, true) gives
        /// SortDate, (true, false) gives SortAlnum, and (false, either) gives None.
        /// </summary>
        public void SetPackageMode(bool keepOrderOfFiles, bool orderFilesByDate)
        {
            RealPackageMode = PackageModeEnum.None;
            if (keepOrderOfFiles)
            {
                if (orderFilesByDate)
                {
                    RealPackageMode = PackageModeEnum.SortDate;
                }
                else
                {
                    RealPackageMode = PackageModeEnum.SortAlnum;
                }
            }
        }

        /// <summary>
        /// Wires a folder loaded from JSON into its repository and rebuilds its runtime state.
        /// Exceptions are logged and rethrown to the caller.
        /// </summary>
        public void PostDeserialisationSetup(DocumentRepository parent, ISettingsService settingsService)
        {
            try
            {
                Logger.Details.Debug(this.GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                // Must come before the existence check, because FullPath resolves the relative
                // path through Parent.
                Parent = parent;
                this.FolderStatistics = new FolderStatistics();

                // When the repository has a drive-mapping cache, that cache answers the existence
                // check instead of the file system. Directory.Exists returns false for a null
                // path, so an unresolved FullPath marks the folder as not available.
                IDriveMappingCacheService driveMappingCacheService = parent.DriveMappingCacheService;
                if (driveMappingCacheService != null)
                {
                    this.RealityDeviationDirectoryNotAvailable = !driveMappingCacheService.DirectoryExists(this.FullPath);
                }
                else
                {
                    this.RealityDeviationDirectoryNotAvailable = !Directory.Exists(this.FullPath);
                }
                // JSON without document_type_subfolders leaves the list null; an empty list
                // replaces it so that later Add calls work.
                if (DocumentTypeSubfolders == null)
                {
                    DocumentTypeSubfolders = new List<DocumentTypeSubfolder>();
                }
                else
                {
                    // Lets each subfolder link back to this folder and rebuild its own runtime
                    // state.
                    DocumentTypeSubfolders.ForEach(c => c.PostDeserialisationSetup(this));
                }
                // A missing doc_type_cache is replaced by an empty cache with an empty
                // ValidDocTypes list.
                if (DocTypeCache == null)
                {
                    DocTypeCache = new DocTypeCache()
                    {
                        ValidDocTypes = new List<string>()
                    };
                }                
                // Package mode is not stored in JSON, so it is derived again from the current
                // settings on every load.
                EditableSettings es = settingsService.GetSettings();

                SetPackageMode(es.KeepOrderOfFiles, es.OrderFilesByDate);

                Logger.Details.Debug(this.GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug(this.GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(ex, "Rethrown Exception");
                throw;
            }
        }

        /// <summary>
        ///  For the JSON serializer to point to the parent container
        /// </summary>
        [JsonIgnore]
        public DocumentRepository Parent { get; set; }

        /// <summary>
        ///  DocumentTypeSubfolders
        /// </summary>
        [JsonPropertyName("document_type_subfolders")] 
        public List<DocumentTypeSubfolder> DocumentTypeSubfolders { get; set; }

        [JsonPropertyName("dco_client")]
        public Client Client { get; set; }

        /// <summary>
        /// holds lists of doc_type and category usw inside this client
        /// </summary>
        [JsonPropertyName("doc_type_cache")]
        public DocTypeCache DocTypeCache { get; set; }

        /// <summary>
        /// Returns the subfolder whose document type name equals category, ignoring case, or else
        /// creates one from the matching entry in docTypes. With ambigousMigration set, a new
        /// subfolder is created even when one already matches. When docTypes has no match, the path
        /// is appended to failedPathArr and the existing match, or null, is returned.
        /// </summary>
        public DocumentTypeSubfolder FindOrAddDocumentTypeSubfolder(
            DocumentType[] docTypes, string category, string fullPathOfSubfolder, bool containsJob, bool ambigousMigration , List<string> failedPathArr)
        {
            try
            {
                Logger.Details.Debug($"{this.GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                                     $"event=METHOD_ENTRY " +
                                     $"category={category} " +
                                     $"fullPathOfSubfolder={fullPathOfSubfolder}");
                DocumentTypeSubfolder result = null; 
                string relativePathInsideClientFolder = null;
                // Case-insensitive prefix test. The path must be longer than FullPath plus one
                // separator, so the folder itself, or FullPath with only a trailing backslash,
                // yields no relative path. Example: FullPath C:\Clients\A and subfolder
                // C:\Clients\A\Invoices give Invoices.
                if (FullPath != null &&
                    fullPathOfSubfolder.StartsWith(FullPath, true, null) &&
                    fullPathOfSubfolder.Length > FullPath.Length+1 &&
                    (FullPath.EndsWith("\\") || fullPathOfSubfolder[FullPath.Length] == '\\'))
                {
                    // Cutting off FullPath leaves a leading separator, which TrimStart removes.
                    relativePathInsideClientFolder = fullPathOfSubfolder.Substring(FullPath.Length).TrimStart('\\');
                }
        

                // The first subfolder whose type name matches wins. Duplicates of the same name
                // can arise only through ambigousMigration.
                result = DocumentTypeSubfolders.FirstOrDefault(d => string.Equals(d.DocumentType.Name, category, StringComparison.CurrentCultureIgnoreCase));
                if (result == null || ambigousMigration)
                {
                    Logger.Details.Debug(this.GetType().FullName+"."+MethodBase.GetCurrentMethod()?.Name+" event=SCOPE_ENTER_NEED_NEW_SUBFOLDER category=" + category);
                    var documentType = docTypes.FirstOrDefault(d => string.Equals(d.Name, category, StringComparison.CurrentCultureIgnoreCase));
                    if (documentType != null)
                    {
                        Logger.Details.Debug(this.GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +" event=SCOPE_ENTER_DOCUMENT_TYPE_MATCHING category=" +
                             category +" documenttype=" +documentType.Category);

                        // Stores the relative path when the subfolder lies inside this folder,
                        // otherwise the full absolute path, so exactly one of the two is set.
                        result = new DocumentTypeSubfolder()
                        {
                            Parent = this,
                            DocumentType = documentType,
                            RelativePathInsideClientFolder = relativePathInsideClientFolder,
                            AbsolutePathOutsideClientFolder = string.IsNullOrEmpty(relativePathInsideClientFolder) ? fullPathOfSubfolder : null,
                            ContainsJob = containsJob
                        };
                        // Initialisation runs before the subfolder joins the list.
                        result.PostCreationSetup();
                        DocumentTypeSubfolders.Add(result);
                        Logger.Details.Debug(this.GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=SCOPE_EXIT_DOCUMENT_TYPE_MATCHING category=" +
                                           category +
                                           " documenttype=" +
                                           documentType.Category);
                    }
                    else
                    {
                        Logger.Details.Information(this.GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=SCOPE_SKIP_DOCUMENT_TYPE_NOT_MATCHING category=" +category + " " );
                        Logger.Details.Information(this.GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " During directory creation, information about the selected document type could not be saved because it is incorrect.");
                        // Records the subfolder path in the caller's list of failures. No
                        // subfolder is added in this case.
                        failedPathArr.Add(fullPathOfSubfolder);
                    }
                    Logger.Details.Debug(this.GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=SCOPE_EXIT_NEED_NEW_SUBFOLDER category=" + category);
                }
                else
                {
                    Logger.Details.Debug(
                        $"{this.GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                        $"event=SCOPE_SKIP_NEED_NEW_SUBFOLDER " +
                        $"category={category} " +
                        $"foundsubfolder={result.DocumentType.Category}");
                }
                Logger.Details.Debug(this.GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
                return result;
            }
            catch (Exception ex)
            {
                Logger.Details.Debug(this.GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(ex, "Rethrown Exception");
                throw;
            }
        }

        /// <summary>
        /// Always creates a new subfolder for the item's associated document type, after making
        /// sure the directory exists. No lookup for an existing subfolder of that type is done.
        /// Returns null without adding anything when the directory is missing or the item has no
        /// document type. Only the missing document type appends the path to failedPathArr.
        /// </summary>
        public DocumentTypeSubfolder AddDocumentTypeSubfolderByCompanySubItem(CompanySubItem companySubItem , string fullPathOfSubfolder , List<string> failedPathArr)
        {
            try
            {
                DocumentTypeSubfolder result = null;


                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY fullPathOfSubfolder=" +
                                     fullPathOfSubfolder);


                string relativePathInsideClientFolder = null;
                // Same relative-path rule as in FindOrAddDocumentTypeSubfolder: the path must lie
                // strictly inside FullPath, ignoring case.
                if (FullPath != null &&
                    fullPathOfSubfolder.StartsWith(FullPath, true, null) &&
                    fullPathOfSubfolder.Length > FullPath.Length+1 &&
                    (FullPath.EndsWith("\\") || fullPathOfSubfolder[FullPath.Length] == '\\'))
                {
                    relativePathInsideClientFolder = fullPathOfSubfolder.Substring(FullPath.Length).TrimStart('\\');
                }

                        // Directory creation happens before the document type is checked, so a
                        // directory may be created even when no subfolder is recorded.
                        bool directoryExists = FileAndDirectoryUtil.CreateDirectoryIfNotExists(fullPathOfSubfolder);
                        bool documentTypeIsValid =
                            companySubItem.AssociatedDocumentType != null;
                        if (directoryExists)
                        {
                            if (documentTypeIsValid)
                            {
                                Logger.Details.Debug(this.GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=SCOPE_ENTER_DIR_EXISTS_AND_DOCUMENT_TYPE_VALID documenttype=" +
                                                     companySubItem.AssociatedDocumentType.Category);
                                // ContainsJob comes from the item's IsJob flag. The relative and
                                // absolute paths follow the same either-or rule as in
                                // FindOrAddDocumentTypeSubfolder.
                                result = new DocumentTypeSubfolder()
                                {
                                    Parent = this,
                                    DocumentType = companySubItem.AssociatedDocumentType,
                                    RelativePathInsideClientFolder = relativePathInsideClientFolder,
                                    AbsolutePathOutsideClientFolder = string.IsNullOrEmpty(relativePathInsideClientFolder) ? fullPathOfSubfolder : null,
                                    ContainsJob = companySubItem.IsJob
                                };
                                result.PostCreationSetup();
                                DocumentTypeSubfolders.Add(result);
                                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=SCOPE_EXIT_DIR_EXISTS_AND_DOCUMENT_TYPE_VALID documenttype=" +
                                                     companySubItem.AssociatedDocumentType.Category);
                            }
                            else
                            {
                                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=SCOPE_SKIP_DIR_EXISTS_BUT_DOCUMENT_TYPE_INVALID documenttype=" +
                                                     companySubItem.AssociatedDocumentType?.Category);
                                Logger.Details.Information(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " During directory creation, information about the selected document type could not be saved because it is incorrect.");
                                failedPathArr.Add(fullPathOfSubfolder);
                            }
                        }
                        else
                        {
                            // A missing directory is only logged; the path is not added to
                            // failedPathArr.
                            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=SCOPE_SKIP_DIR_NOT_EXISTS fullPathOfSubfolder=" +
                                                 fullPathOfSubfolder);
                        }


                Logger.Details.Debug($"{this.GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                                     $"event=METHOD_EXIT " +
                                     $"directoryExists={directoryExists} " +
                                     $"documentTypeIsValid={documentTypeIsValid}");
                return result;
            }
            catch (Exception ex)
            {
                Logger.Details.Debug(this.GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(ex, "Rethrown Exception");
                throw;
            }
        }
    }
}
