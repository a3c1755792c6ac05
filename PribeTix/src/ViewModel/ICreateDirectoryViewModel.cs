namespace PribeTix.ViewModel
{
    /// <summary>
    /// One step of the folder creation wizard, telling the frame which buttons it shows.
    /// </summary>
    public interface ICreateDirectoryViewModel
    {
        Model.CreateDirectoryModel Model { get; }
        bool IsCreateDirectoriesButtonVisible { get; }
        bool IsBackButtonVisible { get; }
        bool IsNextButtonVisible { get; }
        bool IsSaveButtonVisible { get; }
        bool IsDirectoryCountVisible { get; }
        int PageNumber { get; }
    }
}
