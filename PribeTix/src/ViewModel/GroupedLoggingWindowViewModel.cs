/*
 * Backs the upload protocol window of a client or of one of its folders. The owner sets the client
 * fields and then hands over the state history; the lines are rebuilt from that history and from
 * the Final log files, and both grids (grouped by day, or flat) show the same collection.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using PribeTix.Model;

namespace PribeTix.ViewModel
{
    public class GroupedLoggingWindowViewModel : ViewModelBase, ILoggingWindowViewModel
    {
        private readonly IGroupedLoggingWindowModel _groupedLoggingWindowModel;

        private string _clientName;
        private uint _clientNr;
        private uint _consultantNr;
        private string _documentType;
        private string _category;
        private bool _isDirectorySubItem;
        private ObservableCollection<DirectorySubItem> _details;
        private bool _showItemsGrouped;

        public GroupedLoggingWindowViewModel(IGroupedLoggingWindowModel groupedLoggingWindowModel)
        {
            _groupedLoggingWindowModel = groupedLoggingWindowModel;
        }

        public string ClientName { get => _clientName; set => Set(ref _clientName, value); }
        public uint ClientNr { get => _clientNr; set => Set(ref _clientNr, value); }
        public uint ConsultantNr { get => _consultantNr; set => Set(ref _consultantNr, value); }
        public string DocumentType { get => _documentType; set => Set(ref _documentType, value); }
        public string Category { get => _category; set => Set(ref _category, value); }
        public bool IsDirectorySubItem { get => _isDirectorySubItem; set => Set(ref _isDirectorySubItem, value); }
        public ObservableCollection<DirectorySubItem> Details { get => _details; set => Set(ref _details, value); }
        public bool ShowItemsGrouped { get => _showItemsGrouped; set => Set(ref _showItemsGrouped, value); }

        /// <summary>
        /// The protocol lines of both grids; the grouped grid groups them by Day.
        /// </summary>
        public ObservableCollection<GroupableLoggingLine> LoggingLines { get; } = new ObservableCollection<GroupableLoggingLine>();

        /// <summary>
        /// Reads the client fields set before, so the owner sets them first (ShowLogWindow does).
        /// </summary>
        public void LoadFromDocumentStateHistory(List<Tuple<List<DocumentStateTransition>, string>> documentStateHistory)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                LoggingLines.Clear();
                // The earliest entry held in memory (a document's first entry, WaitForUpload, comes
                // before its Final log line): Final lines from then on are shown from memory and left
                // out. DateTime.MaxValue when nothing is held, so every Final line is shown.
                var latestInMemoryDate = documentStateHistory
                    .SelectMany(h => h.Item1)
                    .Select(t => t.DateTimeStamp)
                    .DefaultIfEmpty(DateTime.MaxValue)
                    .Min();
                _groupedLoggingWindowModel.AddDocumentStateHistory(LoggingLines, documentStateHistory, latestInMemoryDate);
                // The Final log rolls daily (final20240131.log ...), all files are read.
                var finalLogFiles = Directory.Exists(Logger.LogDirectory)
                    ? Directory.GetFiles(Logger.LogDirectory, "final*.log")
                    : Array.Empty<string>();
                _groupedLoggingWindowModel.AddFinalLoggingFiles(LoggingLines, latestInMemoryDate, ConsultantNr, ClientNr,
                    DocumentType, finalLogFiles, IsDirectorySubItem);
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + $" event=METHOD_EXIT count={LoggingLines.Count}");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(exception, "Rethrown Exception");
                throw;
            }
        }
    }
}
