/*
 * Writes each log message to both the console and a text file that is opened once per Logger
 * instance and closed by Dispose.
 */
using System.IO;

namespace Graph_InstallTeamsApp
{
    public class Logger : System.IDisposable
    {
        private StreamWriter logFileWriter;
        /// <summary>
        /// The file name is built from the current UTC date in the culture's long date form plus
        /// the hour and minute, and File.CreateText overwrites any file with the same name.
        /// </summary>
        private string filePath = "logs_" + System.DateTime.UtcNow.ToLongDateString() + System.DateTime.UtcNow.ToString("HH-mm") + ".txt";

        public Logger()
        {
            logFileWriter = File.CreateText(filePath);
            // AutoFlush writes each line to disk at once, so messages logged before a crash stay
            // in the file.
            logFileWriter.AutoFlush = true;
        }

        public void Log(string message)
        {
            System.Console.WriteLine(message);
            logFileWriter.WriteLine(message);
        }

        public void Dispose()
        {
            if(logFileWriter != null)
            {
                logFileWriter.Dispose();
            }
        }
    }
}
