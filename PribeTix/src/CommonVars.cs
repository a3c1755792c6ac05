using Microsoft.Win32;
using System.Reflection;
using System.Security.Principal;

namespace PribeTix
{
    /// <summary>
    /// Facts about this installation and the user, read once when Instance is first used.
    /// </summary>
    public class CommonVars
    {
        private const string AdministratorsSid = "S-1-5-32-544";

        public static CommonVars Instance { get; } = new CommonVars();

        /// <summary>
        /// Version of the running program, e.g. "4.9.1.29".
        /// </summary>
        public string InstalledVersion { get; }

        /// <summary>
        /// The same version in the form the update check compares: each part two digits, joined
        /// by "-", e.g. "04-09-01-29".
        /// </summary>
        public string NormalizedInstalledVersion { get; }

        /// <summary>
        /// The setup registers the product for one user under HKCU, for all users under HKLM
        /// (the same keys the setup chooser reads).
        /// </summary>
        public bool UserInstallationFound { get; set; }
        public bool MachineInstallationFound { get; set; }

        /// <summary>
        /// Runs elevated.
        /// </summary>
        public bool IsAdministrator { get; }

        /// <summary>
        /// Member of the Administrators group, even if this process runs without elevation.
        /// </summary>
        public bool CanBeAdministrator { get; set; }

        private CommonVars()
        {
            var version = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version ?? new Version(0, 0, 0, 0);
            InstalledVersion = version.ToString();
            NormalizedInstalledVersion = string.Join("-", new[] { version.Major, version.Minor, version.Build, version.Revision }
                .Select(part => Math.Max(part, 0).ToString("D2")));
            if (OperatingSystem.IsWindows())
            {
                MachineInstallationFound = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\TORDEREL\Belegtransfer next\Product", null, null) != null;
                UserInstallationFound = Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\TORDEREL\Belegtransfer next\Product", null, null) != null;
                using var identity = WindowsIdentity.GetCurrent();
                IsAdministrator = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                // Without elevation the Administrators group is in the token for deny only.
                CanBeAdministrator = IsAdministrator || identity.Claims.Any(claim => claim.Value == AdministratorsSid);
            }
        }
    }
}
