/*
 * Tells the user which folders could not be deleted on disk after clients or subfolders were
 * removed from the list. The delete handlers of the main window construct it, call one of the two
 * Initialize methods and show it modally; OK closes it.
 */
using System.Collections.Generic;
using System.Windows;

namespace PribeTix.View;

public partial class DeleteNotPossibleWindowView : Window
{
    public DeleteNotPossibleWindowView()
    {
        InitializeComponent();
        Owner = Application.Current.MainWindow;
    }

    /// <summary>
    /// Clients whose folders could not be deleted completely. For a single client the subfolders
    /// that failed are listed (the directory service only collects them while at most one client
    /// failed), for several clients the clients themselves.
    /// </summary>
    public void InitializeWindowForCompanies(List<string> notDeletedCompanies, List<string> notDeletedSubfolders)
    {
        if (notDeletedCompanies.Count == 1)
        {
            MessageText.Text = "Das Verzeichnis des Mandanten \"" + notDeletedCompanies[0] + "\" konnte nicht vollständig gelöscht werden.";
            NotDeletedList.ItemsSource = notDeletedSubfolders;
            NotDeletedList.Visibility = notDeletedSubfolders.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            MessageText.Text = "Die Verzeichnisse folgender Mandanten konnten nicht vollständig gelöscht werden:";
            NotDeletedList.ItemsSource = notDeletedCompanies;
        }
    }

    /// <summary>
    /// The first subfolder of a client that could not be deleted.
    /// </summary>
    public void InitializeWindowForSubdirectories(string clientName, string notDeletedSubfolder)
    {
        MessageText.Text = "Der Ordner \"" + notDeletedSubfolder + "\" des Mandanten \"" + clientName + "\" konnte nicht gelöscht werden.";
        NotDeletedList.Visibility = Visibility.Collapsed;
    }

    private void ButtonOk_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
