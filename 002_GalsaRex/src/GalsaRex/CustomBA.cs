/*
 * Runs the WiX Burn bootstrapper UI: Run records the current dispatcher, builds the view model,
 * starts engine detection and, unless the command asks for no or embedded display, creates and
 * shows the installer window, then pumps messages until shutdown. Window closing and the view
 * model's Close delegate both go through InstallerWindow_Closing, which may ask the user to
 * confirm an abort before it shuts the dispatcher down. The other public methods post work to the
 * window's dispatcher or hand out its native handle.
 */
using System;
using System.Text;
using System.Windows.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Newtonsoft.Json;

[assembly: BootstrapperApplication(typeof(GalsaRex.CustomBA))]

namespace GalsaRex
{
    public class CustomBA : BootstrapperApplication
    {
        InstallerWindow _installerWindow;
        IntPtr _installerUIWindowHandle;
        InstallerWindowViewModel _installerWindowViewModel;

        /// <summary>
        /// Captured at the start of Run so the closing handler can end the message loop that
        /// Dispatcher.Run starts.
        /// </summary>
        public static Dispatcher BootstrapperDispatcher { get; private set; }

        protected override void Run()
        {
            this.Engine.Log(LogLevel.Verbose, "Launching custom TestBA UX");
            BootstrapperDispatcher = Dispatcher.CurrentDispatcher;

            try
            {
                this.Engine.Log(LogLevel.Verbose, "Command: (" + JsonConvert.SerializeObject(this.Command) + ")");

                // In no-GUI mode the view model and detection still run, but no window is created.
                bool noGui = this.Command.Display == Display.None || this.Command.Display == Display.Embedded;

                //Create the Window
                _installerWindowViewModel = new InstallerWindowViewModel(this, noGui);
                // Passes a null event argument, so this path can't be cancelled; the handler only
                // returns early if the user declines the abort.
                _installerWindowViewModel.Close = () => InstallerWindow_Closing(_installerWindowViewModel, null);

                this.Engine.Detect();

                if (noGui == false)
                {
                    _installerWindow = new InstallerWindow
                    {
                        DataContext = _installerWindowViewModel
                    };
                    // Creates the native handle before Show so GetMainWindowHandle can return it;
                    // in no-GUI mode it stays zero.
                    _installerUIWindowHandle = new System.Windows.Interop.WindowInteropHelper(_installerWindow).EnsureHandle();
                    _installerWindow.Closing += InstallerWindow_Closing;
                    _installerWindow.Show();
                }
            }
            catch (Exception exception)
            {
                var stringBuilder = new StringBuilder();
                // Appends every message in the inner-exception chain, outermost first, with no
                // separators, then quits with a failure code and skips the message loop.
                for (var innerException = exception; innerException != null; innerException = innerException.InnerException)
                {
                    stringBuilder.Append(innerException.Message);
                }
                this.Engine.Log(LogLevel.Verbose, stringBuilder.ToString());
                this.Engine.Quit(1603);
                return;
            }

            // This blocks until InstallerWindow_Closing calls InvokeShutdown; only then does Quit(0)
            // run.
            Dispatcher.Run();

            this.Engine.Quit(0);
        }

        public void CloseUIAndExit()
        {
            this._installerWindow.Dispatcher.BeginInvoke(new Action(()=> { _installerWindow.Close(); }));
        }

        public void RunOnUIThread(Action body)
        {
            this._installerWindow.Dispatcher.BeginInvoke(body);
        }

        public IntPtr GetMainWindowHandle ()
        {
            return this._installerUIWindowHandle;
        }

        private void InstallerWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_installerWindowViewModel.SetupComplete == false)
            {
                if(_installerWindowViewModel.ShowAbortWarning == true)
                {
                    if (System.Windows.MessageBox.Show("Abort setup?", "Abort setup ?", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Cancel)
                    {
                        if (e != null)
                            e.Cancel = true;
                        return;
                    }
                    else
                    {
                        this.Engine.Quit(1602); // Exit without change code to avoid exit Dialog
                    }
                }
            }
            BootstrapperDispatcher.InvokeShutdown();
        }
    }
}
