/*
 * Starts the program either as a window or as a one-shot command-line converter, depending on how
 * many arguments arrive. With zero or one argument it shows the editor window, opening the given
 * file first when there is one. With more arguments it attaches to the parent console, runs the
 * single command named by the first argument through MultiPointCorrection, and then shuts down.
 * Errors from console commands are joined with their inner exceptions into one message, which goes
 * to the console or a message box and to the log file.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using MultiPointEditor.Common;

namespace MultiPointEditor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Process exit codes; console mode sets UnknownError (10) when a command throws and
        /// otherwise leaves the code at its default of 0.
        /// </summary>
        private enum ExitCode : int
        {
            Success = 0,
            WrongFieldSize = 1,
            UnknownError = 10
        }
        /// <summary>
        /// Passing -1 to AttachConsole attaches to the console of the process that launched this
        /// one, so Console output reaches the calling shell.
        /// </summary>
        private const int ATTACH_PARENT_PROCESS = -1;

        [System.Runtime.InteropServices.DllImport("kernel32", SetLastError = true)]
        static extern bool AttachConsole(int dwProcessId);

        private void App_Startup(object sender, StartupEventArgs e)
        {
            if (e.Args.Length <= 1)
            {
                MainWindow mainWindow = new MainWindow(true);
                bool shutDown = false;
                // A lone argument starting with '-' is treated as a switch rather than a file, so
                // the window opens empty.
                if (e.Args.Length == 1 && !e.Args[0].StartsWith("-"))
                {
                    try
                    {
                        mainWindow.OpenFile(e.Args[0]);
                    }
                    catch (Exception ex)
                    {
                        // The flag makes the finally block shut the application down only when
                        // opening the file failed.
                        shutDown = true;
                        throw ex;
                    }
                    finally
                    {
                        if (shutDown)
                            Application.Current.Shutdown();
                    }
                }
                mainWindow.Show();
                return;
            }
            // False when there is no parent console to attach to; errors are then shown in a
            // message box instead.
            bool consoleReady = AttachConsole(ATTACH_PARENT_PROCESS);
            Logger logger = new Logger();
            try
            {
                MultiPointCorrection multiPointEditorConsole = new MultiPointCorrection(e.Args);
                // The command is matched case-insensitively; each case reads its remaining
                // arguments from the array passed to the constructor.
                switch (e.Args[0].ToLower())
                {
                    case "fc3":
                        multiPointEditorConsole.GenerateFc3();
                        break;
                    case "gcd":
                        multiPointEditorConsole.GenerateGcd();
                        break;
                    case "ctb":
                        multiPointEditorConsole.GenerateCtb();
                        break;
                    case "ct5":
                        multiPointEditorConsole.GenerateCt5();
                        break;
                    case "xml":
                        multiPointEditorConsole.GenerateXml();
                        break;
                    case "ucf":
                        multiPointEditorConsole.GenerateUcf();
                        break;
                    case "pc3":
                        multiPointEditorConsole.GeneratePc3();
                        break;
                    case "applyerror":
                        multiPointEditorConsole.ApplyError(new double[0]);
                        break;
                    case "applyerrorsubfield":
                        multiPointEditorConsole.ApplyErrorSubfield();
                        break;
                    case "applybiterror":
                        multiPointEditorConsole.ApplyBitError();
                        break;
                    default:
                        Console.WriteLine("Unknown command.");
                        break;
                }
            }
            catch (Exception ex)
            {
                string message = "The following error has occurred:\n";
                while (ex != null)
                {
                    message += "\n" + ex.Message;
                    ex = ex.InnerException;
                }
                if (consoleReady)
                {
                    System.Console.WriteLine(message);
                }
                else
                {
                    MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                logger.WriteLine(message);
                Environment.ExitCode = (int)ExitCode.UnknownError;
            }
            finally
            {
                // Runs after both success and failure, so console mode always ends after one
                // command and never shows a window.
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Marking the exception as handled keeps the application running after the message is
        /// shown.
        /// </summary>
        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            string message = "The following error has occurred:\n";
            var ex = e.Exception;
            while (ex != null)
            {
                message += "\n" + ex.Message;
                ex = ex.InnerException;
            }
            MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
        }
    }


}
