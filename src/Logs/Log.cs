using System;
using System.IO;
using System.Text;
using System.Configuration;

namespace Logs
{
    /// <summary>
    /// Lazily created single instance. Every write appends to one shared file under the common
    /// application data folder.
    /// </summary>
    class Log
    {
        private static Log _Instance = null;
        private bool _Logging = true;

        protected Log()
        {
            // TryParse sets the flag to false when the setting is missing or not a boolean, so
            // LogWrite logs only when the setting reads "true".
            Boolean.TryParse(ConfigurationManager.AppSettings["Logs"], out _Logging);//true, Logging is Done, else false, no logging

            // Write needs the log folder, which may not exist yet.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Honeywell\\FlashProgrammer");

            LogWrite("\r\n\r\n Program started");//logging start of our pogram
        }

        public static Log Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new Log();
                }
                return _Instance;
            }
        }

        public void LogWrite(string sentence)//write a log message sentence with standard format
        {
            if (!_Logging) return;

            Write(DateTime.Now.ToString() + ": " + sentence);
        }

        //message starts with ### and the time, followed by the exception detail
        public void LogError(Exception ex)
        {
            // LogError does not check the setting, so errors are written even with logging off.
            string sentence = "###" + DateTime.Now.ToString() + "\r"
                + "\nMessage:" + ex.Message
                + "\r\n Stack:" + ex.StackTrace
                + "\r\n Source: " + ex.Source
                + "\r\n TargeSite" + ex.TargetSite
                + "\r\n Inner exception:" + ex.InnerException
                + "\r\n";

            Write(sentence);
        }


        /// <summary>
        /// The file is opened, appended and closed on each call, so nothing stays buffered between
        /// messages. The lock keeps concurrent callers from interleaving writes.
        /// </summary>
        private void Write(string sentence)//new log message write
        {
            lock (this)
            {
                StreamWriter writer = new StreamWriter(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Honeywell\\FlashProgrammer\\FlashProgrammerLog.txt", true, Encoding.UTF8);
                writer.Write(sentence + "\r\n");
                writer.Close();
            }
        }

    }//end of class Log

}//end of namespace Logs
