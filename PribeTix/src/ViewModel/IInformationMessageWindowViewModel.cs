/*
 * Declares a message window view model with property change notification, the shown message, a
 * symbol id and do-not-show-again state.
 */
using System.ComponentModel;
using PribeTix.Model;

namespace PribeTix.ViewModel
{
    public interface IInformationMessageWindowViewModel
    {
        event PropertyChangedEventHandler? PropertyChanged;

        InformationMessage InformationMessage { get; set; }

        int SymbolId { get; }
        void EvaluateDoNotShowMessageAgainCheckBox();
        long LastConfirmedMessageId { get; set; }
        bool IsDoNotShowMessageAgainCheckBoxChecked { get; set; }
    }
}
