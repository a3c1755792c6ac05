namespace PribeTix.Model
{
    /// <summary>
    /// Reaches files on a mapped drive through its share when the drive letter is disconnected.
    /// </summary>
    public interface IDriveMappingCacheService
    {
        void RefreshAndPersistAll(bool withTimeLimit, string driveMappingCacheFile);
        bool DirectoryExists(string path);
        string[] DirectoryGetFiles(string path);
        string TryBuildToughPath(string path);
    }
}
