using PribeTix.Model;

namespace PribeTix.ViewModel
{
    /// <summary>
    /// One line of the upload protocol; Day is the group key.
    /// </summary>
    public class GroupableLoggingLine
    {
        public string Line { get; set; }
        public string Day { get; set; }
        public string Time { get; set; }
        public string State { get; set; }
        public Uri HyperLinkProtocolOrDuplicate { get; set; }
        public string HyperLinkProtocolOrDuplicateText { get; set; }
        public List<GroupedLoggingWindowModel.DuplicateErrorHyperlinkItem> HyperLinksDuplicatesList { get; set; }
    }
}
