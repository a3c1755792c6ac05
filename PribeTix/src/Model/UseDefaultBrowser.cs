namespace PribeTix.Model
{
    /// <summary>
    /// Values of EditableSettings.DefaultBrowserRadios; any other value means the operating
    /// system's browser.
    /// </summary>
    public static class UseDefaultBrowser
    {
        public const int OperatingSystem = 1;
        public const int CustomBrowser = 2;
    }
}
