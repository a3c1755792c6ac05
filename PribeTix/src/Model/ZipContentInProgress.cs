/*
 * Tracks the upload state of one zip file that belongs to a document and builds the file's local
 * path from the parent's temp folder. The state setter is the only place that reports completion:
 * when the state changes into succeeded, fatal failure or canceled by logout, it calls
 * ZipContentOrChunkSucceededOrFailed on the object four Parent links up. Parent must be assigned
 * before the state reaches a terminal value or FullPath is read; otherwise the notification is
 * skipped and FullPath is null.
 */
using System;
using System.IO;
namespace PribeTix.Model
{
    public class ZipContentInProgress
    {
        public enum ZipContentStateEnum
        {
            ZipContentReadyForUpload = 0,
            ZipContentUploading = 1,
            ZipContentUploadFailedRecoverable = 2,
            ZipContentUploadFailedFatal = 3,
            ZipContentUploadCanceledByLogout = 4,
            ZipContentUploadSucceeded = 5
        }

        /// <summary>
        /// Starts at the enum default 0, ZipContentReadyForUpload, so assigning ReadyForUpload to a
        /// new instance changes nothing and logs only.
        /// </summary>
        ZipContentStateEnum _zipContentState;
        public ZipContentInProgress()
        {
            Logger.Details.Debug($"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=CTOR_ENTRY");
            Logger.Details.Debug($"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=CTOR_EXIT");
        }
        
        /// <summary>
        /// FileName is get-only and set only here, so an instance from the parameterless
        /// constructor keeps a null FileName and a null FullPath.
        /// </summary>
        public ZipContentInProgress(string fileName)
        {
            Logger.Details.Debug($"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=CTOR_ENTRY fileName={fileName}");
            FileName = fileName;
            Logger.Details.Debug($"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=CTOR_EXIT");
        }
        
        public string FileName { get; }
        public ZipContentInProgress.ZipContentStateEnum ZipContentState
        {
            get
            {
                return _zipContentState;
            }
            set
            {
                Logger.Details.Debug($"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=SETTER_ENTRY fileName={FileName} _zipContentState={_zipContentState} value={value}");
                
                // Only a real change notifies. Assigning the same terminal state twice notifies
                // once, but moving from one terminal state to another, such as Succeeded to Fatal,
                // notifies again.
                if (_zipContentState != value)
                {
                    _zipContentState = value;
                    // Uploading and UploadFailedRecoverable are not terminal here and never
                    // notify.
                    if (_zipContentState == ZipContentInProgress.ZipContentStateEnum.ZipContentUploadSucceeded ||
                        _zipContentState == ZipContentInProgress.ZipContentStateEnum.ZipContentUploadFailedFatal ||
                        _zipContentState == ZipContentInProgress.ZipContentStateEnum.ZipContentUploadCanceledByLogout)
                    {
                        // If any link in the Parent chain is null, the notification is silently
                        // dropped.
                        Parent?.Parent?.Parent?.Parent?.ZipContentOrChunkSucceededOrFailed();
                    }
                }
                Logger.Details.Debug($"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=SETTER_EXIT fileName={FileName} _zipContentState={_zipContentState}");
            }
        }

        /// <summary>Provides the full local path of the zip content to be uploaded</summary>
        public string? FullPath
        {
            get
            {
                // Null when Parent is unset, its temp path is empty, or FileName is empty. For
                // example, temp path C:\Temp\Doc1 with FileName a.zip gives C:\Temp\Doc1\a.zip.
                string? fullPath = null;
                var tempPath = Parent?.TempPathOfZipContent;
                if (!String.IsNullOrEmpty(tempPath) && !String.IsNullOrEmpty(FileName)) 
                {
                    fullPath = Path.Combine(tempPath, FileName);
                }
                return fullPath;
            }
        }
        public DocumentInProgress? Parent { get; set; }
        public string? FurtherDetails { get; set; }
        public string? FurtherDetailsForNotifyIcon { get; set; }
        public PackagedUploadControlBlock? PackagedUploadControlBlock { get; set; }
    }
}
