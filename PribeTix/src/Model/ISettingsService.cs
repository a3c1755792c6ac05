namespace PribeTix.Model
{
    /// <summary>
    /// Holds the user's settings and keeps them as JSON.
    /// </summary>
    public interface ISettingsService
    {
        EditableSettings GetSettings();
        void SetSettings(EditableSettings settings);
    }
}
