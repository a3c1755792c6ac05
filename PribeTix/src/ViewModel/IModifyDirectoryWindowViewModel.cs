/*
 * Declares the view model for editing one monitored folder entry: client, consultant, document
 * type, path and job settings. It raises PropertyChanged for bindings, and IsNotStaticJobDetection
 * can only be read.
 */
using System.ComponentModel;

namespace PribeTix.ViewModel
{
    public interface IModifyDirectoryWindowViewModel
    {
        event PropertyChangedEventHandler PropertyChanged;
        string ClientName { get; set; }
        uint ClientNr { get; set; }
        uint ConsultantNr { get; set; }
        string DocumentType { get; set; }
        string FullPath { get; set; }
        bool FolderContainsJob { get; set; }
        bool IsSubItem { get; set; }
        bool IsStaticJobDetection { get; set; }
        bool IsNotStaticJobDetection { get; }
    }
}
