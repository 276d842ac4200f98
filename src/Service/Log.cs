/*
 * Writes timestamped lines to a log file in a fixed folder under the user's roaming
 * application-data folder. On the first call, mInit makes it create the folder and overwrite the
 * file with a "Begin" line, so each process starts a fresh log. After that, each call appends one
 * "timestamp:message" line, and append failures are ignored.
 */
using System;
using System.IO;

namespace Service
{
    class Log
    {
        /// <summary>
        /// Public and static, so setting it back to true makes the next call truncate the log
        /// again.
        /// </summary>
        public static bool mInit = true;

        public static void Logit(string val)
        {
            DateTime now = DateTime.Now;

            String dtstr = now.ToString();
            if (mInit)
            {
                Directory.CreateDirectory(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\Yamaha UC\CS700");
                File.WriteAllText(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\Yamaha UC\CS700\ServiceApp.log", dtstr + ":" + "Begin\r\n");
                mInit = false;
            }
            try
            {
                File.AppendAllText(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\Yamaha UC\CS700\ServiceApp.log", dtstr + ":" + val + "\r\n");
            }
            catch (Exception) { }
        }
    }
}
