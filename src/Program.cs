/*
 * Starts the WinForms app after logging the user key: once when no log file exists yet, and again
 * on every later change to that setting.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using RenviRen.Properties;
using SingleInstance;

namespace RenviRen {
    static class Program {
        [STAThread]
        static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (!Logger.LogFileExist()) {
                Logger.WriteLine("UserKey:" + Settings.Default.UserKey);
            }

            Settings.Default.PropertyChanged += new PropertyChangedEventHandler(Default_PropertyChanged);
            // When SingleApplication.Run returns false, Main ends before MainForm is created,
            // though the log line may already be written.
            if (!SingleApplication.Run()) return;
            Application.Run(new MainForm());
        }

        private static void Default_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName == "UserKey") {
                Logger.WriteLine("UserKey:" + Settings.Default.UserKey);
            }
        }
    }
}
