/*
 * Shows a message window centered over the main window; the close button and OK both just close
 * it.
 */
using System.Windows;

namespace PribeTix.View;

public partial class SmallMessageWindowView : Window
{
    public SmallMessageWindowView()
    {
        InitializeComponent();
        Owner = Application.Current.MainWindow;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void ButtonOk_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
