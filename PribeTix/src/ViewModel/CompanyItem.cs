using PribeTix.Model.DCO;

namespace PribeTix.ViewModel
{
    /// <summary>
    /// A client offered in the folder creation wizard, with its document types as sub items.
    /// </summary>
    public class CompanyItem : ViewModelBase
    {
        private bool? _isSelected = false;

        public string ClientName { get; set; }
        public uint ConsultantNr { get; set; }
        public uint ClientNr { get; set; }
        public Client AssociatedClient { get; set; }
        public IEnumerable<CompanySubItem> CompanySubItems { get; set; }

        /// <summary>
        /// With sub items: true if all are selected, false if none, null if some.
        /// </summary>
        public bool? IsSelected
        {
            get
            {
                if (CompanySubItems == null || !CompanySubItems.Any())
                    return _isSelected;
                if (CompanySubItems.All(s => s.IsSelected))
                    return true;
                return CompanySubItems.Any(s => s.IsSelected) ? null : false;
            }
        }

        /// <summary>
        /// Selects or deselects the item and all its sub items, as the select-all box does.
        /// </summary>
        public bool? IsSelectedInternal
        {
            set
            {
                _isSelected = value;
                if (value != null && CompanySubItems != null)
                {
                    foreach (var subItem in CompanySubItems)
                        subItem.IsSelected = value.Value;
                }
                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }
}
