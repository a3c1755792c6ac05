namespace PribeTix.ViewModel
{
    /// <summary>
    /// The frame of the folder creation wizard.
    /// </summary>
    public interface ICreateDirectoryNavigationWindowViewModel
    {
        /// <summary>
        /// Called when the wizard closes, so automatic upload takes in the new folders.
        /// </summary>
        void UpdateAutomaticUpload();
    }
}
