/*
 * Shows a progress window bound to the directory list view model and closes it once its progress
 * bar stops being visible. Whatever hides the bar ends the window without any other call.
 * IsVisible also turns false when the window itself is hidden, so hiding the window closes it as
 * well.
 */
using System.Reflection;
using System.Windows;
using PribeTix.ViewModel;
using Serilog;

namespace PribeTix.View;

public partial class UpdatePendingWindow : Window
{
    public UpdatePendingWindow(IDirectoryListWindowViewModel directoryListWindowViewModel)
    {
        DataContext = directoryListWindowViewModel;
        InitializeComponent();
    }

    private void UploadProgress_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        try
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                                 $"event=METHOD_ENTRY e.NewValue={e.NewValue} e.OldValue={e.OldValue}");

            // NewValue carries the new IsVisible as a boxed bool. Only a change to false closes
            // the window; a change to true is just logged.
            if (e.NewValue != null)
            {
                if ((bool)e.NewValue == false)
                {
                    Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} " +
                                         $"event=METHOD_ENTRY e.NewValue={e.NewValue} e.OldValue={e.OldValue}");
                    Close();
                }
            }

            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }
        catch (Exception ex)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
            Logger.Details.Error(ex, "Ignored Exception");
        }
    }
}
