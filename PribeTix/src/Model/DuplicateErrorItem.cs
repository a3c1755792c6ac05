/*
 * Plain data holder pairing a file ID and name with a hyperlink.
 */
namespace PribeTix.Model
{
    public class DuplicateErrorItem
    {
        public string FileID { get; set; }
        public string FileName { get; set; }
        public string HyperlinkUri { get; set; }
    }
}
