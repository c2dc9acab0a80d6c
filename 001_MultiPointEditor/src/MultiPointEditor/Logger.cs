/*
 * Appends timestamped lines to a log file under the common application data folder, creating the
 * folder when constructed; each WriteLine opens, appends to and closes the file.
 */
using System;
using System.IO;

namespace MultiPointEditor
{
    public class Logger
    {
        readonly string _logfile;
        public Logger()
        {
            string logPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\ExampleVendor\Multi Point Editor\Logs";
            System.IO.Directory.CreateDirectory(logPath);
            _logfile = logPath + @"\MultiPointEditorConsole.log";
        }

        public void WriteLine(string message)
        {
            using (StreamWriter sw = new StreamWriter(_logfile, append: true))
            {
                sw.WriteLine(DateTime.Now.ToString() + ": " + message);
            }
        }
    }
}
