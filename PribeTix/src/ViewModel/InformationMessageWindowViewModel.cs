/*
 * View model for the information message window: it holds the current message, exposes its symbol
 * as a number for the view, and turns the "do not show again" checkbox into a confirmed message id
 * when EvaluateDoNotShowMessageAgainCheckBox is called.
 */
using System.Windows;
using PribeTix.Model;

namespace PribeTix.ViewModel;

public class InformationMessageWindowViewModel : ViewModelBase, IInformationMessageWindowViewModel
{
    private InformationMessage _informationMessage = new InformationMessage();
        
    public InformationMessage? InformationMessage
    {
        get => _informationMessage;
        set
        {
            if (_informationMessage != value)
            {
                _informationMessage = value;
                OnPropertyChanged(nameof(InformationMessage));
                // SymbolId is derived from the message, so it is announced as changed whenever the
                // message is replaced.
                OnPropertyChanged(nameof(SymbolId));
            }
        }
    }

    /// <summary>
    /// Maps Error to 2, Warning to 1 and every other symbol to 0.
    /// </summary>
    public int SymbolId
    {
        get
        {
            switch (InformationMessage.SymbolId)
            {
                case Symbol.Error:
                    return 2;
                case Symbol.Warning:
                    return 1;
                default:
                    return 0;
            }
        }
    }

    /// <summary>
    /// With the box unticked, LastConfirmedMessageId keeps whatever value it already had.
    /// </summary>
    public void EvaluateDoNotShowMessageAgainCheckBox()
    {
        if (IsDoNotShowMessageAgainCheckBoxChecked)
        {
            LastConfirmedMessageId = InformationMessage.Id;
        }
    }
    public long LastConfirmedMessageId { get; set; }

    public bool IsDoNotShowMessageAgainCheckBoxChecked { get; set; }


}
