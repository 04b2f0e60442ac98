/*
 * Starts the launcher: it sets up networking and Windows Forms, then uses a named mutex so that
 * only one launcher runs per game folder before MainForm is shown. A copy started with --updated,
 * as MainForm starts itself after an update, waits for the previous copy to release the mutex
 * instead of giving up at once.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace Seltevel.Launcher
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Only TLS 1.2 and 1.3 are allowed, with up to eight simultaneous connections per
            // host.
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls13 | SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = 8;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // One copy at a time, per folder. A relaunched copy waits for the one that is just
            // getting out of the way rather than taking the download over.
            var exe = Application.ExecutablePath;
            var gameDir = Path.GetDirectoryName(exe);
            // The folder is lowercased before hashing, so the same folder reached with different
            // letter case gives the same mutex name.
            string name = "seltevel-launcher-" + Config.Game + "-" + gameDir.ToLowerInvariant().GetHashCode().ToString("x8");
            using (var mutex = new Mutex(false, name))
            {
                bool owned;
                // An abandoned mutex means the previous holder exited without releasing it, so the
                // mutex now belongs to this copy.
                try { owned = mutex.WaitOne(Array.IndexOf(args, "--updated") >= 0 ? 15000 : 0); }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned)
                {
                    MessageBox.Show("The " + Config.Title + " launcher is already open.", Config.Title,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Removes a leftover .old copy of the executable, retrying up to 20 times 250 ms
                // apart (about five seconds) while it stays locked. If it is still locked after
                // that, the launcher starts anyway.
                for (int n = 0; n < 20 && File.Exists(exe + ".old"); n++)
                {
                    try { File.Delete(exe + ".old"); }
                    catch (IOException) { Thread.Sleep(250); }
                    catch (UnauthorizedAccessException) { Thread.Sleep(250); }
                }
                // The mutex is held for the whole life of the form and is released only after the
                // form closes and the Updater is disposed.
                try { using (var u = new Updater(gameDir, exe)) Application.Run(new MainForm(u)); }
                finally { mutex.ReleaseMutex(); }
            }
        }
    }
}
