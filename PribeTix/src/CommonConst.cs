namespace PribeTix
{
    public static class CommonConst
    {
        /// <summary>
        /// Files Windows puts into folders by itself; they are never uploaded.
        /// </summary>
        public static IEnumerable<string> ExcludedFileNames { get; } = new[] { "Thumbs.db", "desktop.ini" };
    }
}
