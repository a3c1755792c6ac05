/*
 * Holds the upload state of one file chunk that belongs to a document and passes its final
 * outcomes upward. A chunk is built from its file name, and a renamed form of that name is derived
 * at construction. Its location on disk comes from the parent document's temporary chunk folder.
 * Moving ChunkState into an attached, fatally failed or logout-cancelled state notifies the
 * ancestor four Parent links up.
 */
using System.IO;
using System.Reflection;

namespace PribeTix.Model
{
    /// <summary>
    ///  Used to relayed status information form the DMS workers
    /// </summary>
    public class ChunkInProgress
    {
        public enum ChunkStateEnum
        {
            ReadyForUpload,
            FileAttachmentFailedRecoverable,
            FileAttachmentFailedFatal,
            FileAttachmentCanceledByLogout,
            FileAttached,
            FileAttaching
        }

        /// <summary>
        /// Starts at ReadyForUpload, the enum's first value, because no constructor assigns it.
        /// </summary>
        private ChunkStateEnum _chunkState;

        public ChunkInProgress()
        {
            Logger.Details.Debug(this.GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=CTOR_ENTRY");
            Logger.Details.Debug(this.GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=CTOR_EXIT");
        }
        public string FileName { get; set; }
        public string RenamedFileName { get; }
        public string OriginalFilename { get; }

        public ChunkStateEnum ChunkState
        {
            get => _chunkState;
            set
            {
                Logger.Details.Debug($"{this.GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                                  $"event=SETTER_ENTRY " +
                                  $"fileName={FileName} " +
                                  $"_chunkState={_chunkState} " +
                                  $"value={value}");
                // Only a real change acts, so assigning the same state again does not repeat the
                // notification below.
                if (_chunkState != value)
                {
                    _chunkState = value;
                    // These three states end the chunk's work. ReadyForUpload, FileAttaching and
                    // the recoverable failure state never notify.
                    if ( _chunkState == ChunkStateEnum.FileAttached || 
                         _chunkState == ChunkStateEnum.FileAttachmentFailedFatal ||
                         _chunkState == ChunkStateEnum.FileAttachmentCanceledByLogout
                        ) 
                    {
                        // Walks four Parent links up from the owning document. If any link is
                        // null, nothing is notified.
                        Parent?.Parent?.Parent?.Parent?.ZipContentOrChunkSucceededOrFailed();
                    }
                }

                Logger.Details.Debug($"{this.GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                                  $"event=SETTER_EXIT " +
                                  $"fileName={FileName} " +
                                  $"_chunkState={_chunkState}");
            }
        }

        public string FullPath
        {
            get
            {
                // Null unless both the parent's TempPathOfChunks and FileName are non-empty. For
                // example, folder C:\Temp\x and name a.pdf give C:\Temp\x\a.pdf.
                string result = null;
                string path = Parent?.TempPathOfChunks;
                if (!string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(this.FileName))
                {
                    result = Path.Combine(path, FileName);
                }
                return result;
            }
        }

        public DocumentInProgress Parent { get; set; }
        public string FurtherDetails { get; set; }

        public string FurtherDetailsForNotifyIcon { get; set;}

        /// <summary>
        /// Uses the given name as both the current file name and the original file name.
        /// </summary>
        public ChunkInProgress(string fileName)
            : this(fileName, fileName)

        {
            Logger.Details.Debug($"{this.GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CTOR_ENTRY fileName={fileName}");
            Logger.Details.Debug($"{this.GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CTOR_EXIT RenamedFileName={RenamedFileName}");
        }

        public ChunkInProgress(string fileName, string originalFilename)
            : this()

        {
            Logger.Details.Debug($"{this.GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CTOR_ENTRY fileName={fileName}");

            FileName = fileName;
            // Derived once from the name given here. Later assignments to FileName leave
            // RenamedFileName unchanged.
            RenamedFileName = FilterUtils.ReplaceInvalidSignsInFilename(FileName);
            OriginalFilename = originalFilename;
            Logger.Details.Debug($"{this.GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                              $"event=CTOR_EXIT " +
                              $"RenamedFileName={RenamedFileName} " +
                              $"OriginalFilename={OriginalFilename}");
        }


    }
}
