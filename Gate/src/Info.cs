/*
 * Plain data holders: Info carries a message and a title that MainWindow binds to. MainDialog
 * nests a ConfigurationDialog, and each exposes Button instances whose Click only writes a debug
 * line.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;

namespace Gate
{
    public class Info {
        private string _txt;
        private string _title;
        public string Message {
            get 
            {
                return _txt;
            }
            set
            {
                _txt = value;
            }
        }
        public string Title 
        {
            get
            {
                return _title;
            }
            set
            {
                _title = value;
            }
        }
    }

    public class MainDialog 
    {
        public ConfigurationDialog ConfigDialog = new ConfigurationDialog();

        public Button CloseButton = new Button();

        public MainDialog() 
        {
        }
    }

    public class ConfigurationDialog
    {
        public Button ExitButton = new Button();

        public ConfigurationDialog()
        {
        }
    }

    public class Button
    {
        public void Click()
        {
            // Logs the runtime type and method name, for example "Button.Click"; it needs
            // Logger.Initialize to have run.
            Logger.GateLog.Debug(this.GetType().Name + "." + System.Reflection.MethodBase.GetCurrentMethod()?.Name);
        }
    }
}
