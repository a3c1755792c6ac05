/*
 * Holds a sort member and a sort direction as plain strings, visible only inside its assembly.
 */
namespace PribeTix.ViewModel
{
    internal interface ISortInfoPersistenceProvider
    {
        string SortDirection    { get; set; }
        string SortMember       { get; set; }
    }
}
