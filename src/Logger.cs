/*
 * Appends CRLF-terminated lines to a log file named after the executable plus "log.txt", resolved
 * against the current working directory.
 */
using System.IO;
using System.Windows.Forms;

namespace RenviRen {
    static class Logger {
        public static string FileName {
            get {
                return Path.GetFileNameWithoutExtension(Application.ExecutablePath) + "log.txt";
            }
        }

        public static bool LogFileExist() {
            return File.Exists(FileName);
        }

        public static void WriteLine(string s) {
            File.AppendAllText(FileName, s + "\r\n");
        }
    }
}
