/*
 * Appends timestamped lines to a log file whose name starts with the creation time in brackets.
 * With a base path, the file goes into a per-day subfolder that is created if missing. Each Log
 * call opens, writes and closes the file under this instance's mutex, so concurrent calls write
 * whole lines one at a time.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Threading;

namespace dralaRo
{
    public class Logger
    {
        private string LogFileName = "";
        public string Prefix = "";
        public string path = "";
        Mutex mtx = new Mutex();

        public Logger(string _LogFileName)
        {
            // Prefix is the month and day, a dash, then hour.minute.second, all in brackets.
            Prefix = DateTime.Now.ToString("[MMdd-HH.mm.ss]");
            LogFileName = Prefix + "-" + _LogFileName;            
        }

        public Logger(string _LogFileName, string _path)
        {
            Prefix = DateTime.Now.ToString("[MMdd-HH.mm.ss]");
            // The folder is the base path plus a four-digit year, a dash, then two-digit month and
            // day, ending with a separator.
            path = _path + Path.DirectorySeparatorChar + DateTime.Now.Year.ToString("0000") + "-" + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00") + Path.DirectorySeparatorChar;
            LogFileName = path + Prefix + "-" + _LogFileName;
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }


        public void Log(string str_to_log)
        {
            try
            {
                mtx.WaitOne();
                try
                {
                    // Append mode creates the file on first use; failures are shown in a message
                    // box and not rethrown.
                    using (StreamWriter w = new StreamWriter(LogFileName, true))
                    {
                        DateTime now = DateTime.Now;
                        w.WriteLine("[" + now.ToString("HH:mm:ss.fff") + "] : " + str_to_log);
                    }
                }
                finally
                {
                    mtx.ReleaseMutex();
                }
            }
            catch (System.Exception e)
            {
                MessageBox.Show("Logger.Log() Error \r\n" + e.Message + "\r\n" + (e.InnerException != null ? e.InnerException.ToString() : "") + "\r\n" + e.StackTrace);
            }
        }

    }
}
