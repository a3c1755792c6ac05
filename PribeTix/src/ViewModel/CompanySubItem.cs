/*
 * Holds one document type of a client in the folder wizard. IsSelected notifies only on a real
 * change, and WasNotAlreadyCreated is true while the client has no subfolder for the type and
 * turns false once one is made.
 */
using PribeTix.Model.DCO;

namespace PribeTix.ViewModel
{
    /// <summary>
    /// A document type of a client in the folder creation wizard.
    /// </summary>
    public class CompanySubItem : ViewModelBase
    {
        private bool _isSelected;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        public bool IsJob { get; set; }
        public bool WasNotAlreadyCreated { get; set; }
        public DocumentType AssociatedDocumentType { get; set; }
    }
}
