/*
 * Starts logging when the WPF application object is created, then writes two separator lines to
 * the gate log.
 */
using System.Windows;

namespace Gate
{
    public partial class App : Application
    {
        public App()
        {
            // Called first, so the logger is set up before the separator lines are written.
            Logger.Initialize();
            Logger.GateLog.Information("================================================================================");
            Logger.GateLog.Information("================================================================================");
        }
    }
}
