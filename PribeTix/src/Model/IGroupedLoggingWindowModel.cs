using System.Collections.ObjectModel;
using PribeTix.ViewModel;

namespace PribeTix.Model
{
    /// <summary>
    /// Builds the lines of the upload protocol from the state history in memory and from the
    /// Final log files.
    /// </summary>
    public interface IGroupedLoggingWindowModel
    {
        void AddDocumentStateHistory(ObservableCollection<GroupableLoggingLine> groupableLoggingLines,
            List<Tuple<List<DocumentStateTransition>, string>> documentStateHistory, DateTime latestInMemoryDate);

        void AddFinalLoggingFiles(ObservableCollection<GroupableLoggingLine> groupableLoggingLines, DateTime latestInMemoryDate,
            uint consultantNrToFilter, uint clientNrToFilter, string documentTypeToFilter, string[] fileArr, bool isDirectorySubItem);
    }
}
