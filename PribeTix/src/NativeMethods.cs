using System.Runtime.InteropServices;

namespace PribeTix
{
    internal static class NativeMethods
    {
        /// <summary>
        /// Broadcast by a second instance so the running one shows its window; registered by name,
        /// so every instance gets the same number.
        /// </summary>
        public static readonly int WM_SHOWME = RegisterWindowMessage("WM_SHOWME");

        [DllImport("user32")]
        public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

        [DllImport("user32", CharSet = CharSet.Unicode)]
        private static extern int RegisterWindowMessage(string message);
    }
}
