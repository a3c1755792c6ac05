/*
 * Declares the view model for a logging window that shows a client's document history. The history
 * is loaded from a list that pairs each list of DocumentStateTransition values with a string, and
 * client, document type and grouping fields are exposed for display.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using PribeTix.Model;

namespace PribeTix.ViewModel
{
    public interface ILoggingWindowViewModel
    {
        event PropertyChangedEventHandler PropertyChanged;
        void LoadFromDocumentStateHistory(List<System.Tuple<List<DocumentStateTransition>, string>> documentStateHistory);
        string ClientName { get; set; }
        uint ClientNr { get; set; }
        uint ConsultantNr { get; set; }
        string DocumentType { get; set; }
        string Category { get; set; }
        bool IsDirectorySubItem { get; set; }
        ObservableCollection<DirectorySubItem> Details { get; set; }
        bool ShowItemsGrouped { get; set; }
    }
}
