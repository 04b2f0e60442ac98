/*
 * Holds the launcher's fixed settings and its window, which runs a full update pass when it is
 * first shown and whenever the player asks to check all files. A pass fetches the list through
 * Updater, plans on a worker thread, saves the checked state and asks the player. It then replaces
 * the launcher, applies file changes and restarts the launcher so the new copy runs. Worker
 * threads report progress through BeginInvoke so that only the UI thread touches controls, and one
 * cancellation source, cancelled on close, goes to every Updater call.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Seltevel.Launcher
{
    internal static class Config
    {
        public const string Game = "4story";
        public const string Title = "eltaRo";
        public const string Site = "https://portal.example";
        public const string UpdateBase = "https://portal.example/updates/4story/";
        public const string PlayersPage = "https://portal.example/play";
        public const string PasswordPage = "https://portal.example/play/password#4story";

        // Offer the safe rendering option, which starts the game with SELTEVEL_SKINNING=original.
        public static readonly bool SafeRenderingOption = true;
    }

    internal sealed class MainForm : Form
    {
        private readonly Updater updater;
        private Manifest manifest;
        /// <summary>
        /// Shared with download threads: bytesDone only changes through Interlocked.Add, and
        /// bytesTotal is set before a download starts.
        /// </summary>
        private long bytesDone, bytesTotal;

        private readonly Label status = new Label();
        private readonly ProgressBar bar = new ProgressBar();
        private readonly Button play = new Button();
        private readonly Button repair = new Button();
        private readonly CheckBox safe = new CheckBox();
        /// <summary>
        /// Cancelled when the form closes and passed to every Updater call, so a closing window
        /// stops fetching, checking and downloading.
        /// </summary>
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        /// <summary>
        /// Starts at -1 so that the first progress report always updates the bar, even at zero
        /// percent.
        /// </summary>
        private int lastPercent = -1;

        public MainForm(Updater updater)
        {
            this.updater = updater;
            Text = Config.Title + " Launcher";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // The controls below are laid out for 96 dpi; WinForms scales them to the real
            // display density at startup.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            BackColor = Color.FromArgb(22, 24, 29);
            ForeColor = Color.FromArgb(230, 232, 238);
            Font = new Font("Segoe UI", 9.75f);
            ClientSize = new Size(560, 380);

            // The icon and the banner come from embedded resources and are simply left out when
            // missing. The banner is copied, as an image read from a stream needs that stream open.
            using (var s = typeof(MainForm).Assembly.GetManifestResourceStream("icon.ico"))
                if (s != null) Icon = new Icon(s);

            var banner = new PictureBox
            {
                Left = 20, Top = 16, Width = 520, Height = 180,
                SizeMode = PictureBoxSizeMode.Zoom,
            };
            using (var s = typeof(MainForm).Assembly.GetManifestResourceStream("banner.png"))
                if (s != null) using (var image = Image.FromStream(s)) banner.Image = new Bitmap(image);
            Controls.Add(banner);

            status.SetBounds(20, 206, 520, 44);
            status.Text = "Checking for updates...";
            Controls.Add(status);

            bar.SetBounds(20, 252, 520, 18);
            Controls.Add(bar);

            play.SetBounds(380, 290, 160, 44);
            play.Text = "Play";
            play.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            play.Enabled = false;
            play.FlatStyle = FlatStyle.Flat;
            play.BackColor = Color.FromArgb(91, 141, 239);
            play.ForeColor = Color.White;
            play.Click += delegate { StartGame(); };
            Controls.Add(play);

            repair.SetBounds(20, 298, 140, 30);
            repair.Text = "Check all files";
            repair.FlatStyle = FlatStyle.Flat;
            repair.Enabled = false;
            repair.Click += async delegate
            {
                // Forget what was checked before, in case the launcher itself has the fault.
                updater.ForgetState();
                await CheckAsync();
            };
            Controls.Add(repair);

            if (Config.SafeRenderingOption)
            {
                safe.SetBounds(172, 300, 200, 26);
                safe.Text = "Safe rendering (slower)";
                Controls.Add(safe);
            }

            var links = new LinkLabel
            {
                Left = 20, Top = 346, Width = 520, Height = 22,
                LinkColor = Color.FromArgb(91, 141, 239),
            };
            links.Text = "Change password    Players' page";
            // Link ranges index into the text. "Change password" is characters 0 to 14 (length
            // 15), followed by four spaces, so "Players' page" starts at 19 with length 13.
            // Editing the text means recounting these numbers.
            links.Links.Add(0, 15, Config.PasswordPage);
            links.Links.Add(19, 13, Config.PlayersPage);
            links.LinkClicked += delegate (object o, LinkLabelLinkClickedEventArgs e)
            {
                // Each link carries its page address as LinkData and is opened through the shell.
                Process.Start(new ProcessStartInfo((string)e.Link.LinkData) { UseShellExecute = true });
            };
            Controls.Add(links);

            // The first check waits until the window is shown, so its dialogs have a visible
            // owner.
            Shown += async delegate { await CheckAsync(); };
            FormClosing += delegate { cts.Cancel(); };
        }

        private bool GameInstalled
        {
            // Before a list has been read, this falls back to a fixed program name; afterwards it
            // checks the start program named in the list.
            get { return manifest == null ? File.Exists(Path.Combine(updater.GameDir, "TClient.exe")) : File.Exists(Manifest.Local(updater.GameDir, manifest.StartExe)); }
        }

        private void SetStatus(string text)
        {
            status.Text = text;
        }

        private void Progress(long n)
        {
            // Can run on several download threads at once. The percent is done times 100 over the
            // total, capped at 100: 512 of 2048 bytes gives 25.
            long done = Interlocked.Add(ref bytesDone, n);
            int pct = bytesTotal > 0 ? (int)Math.Min(100, done * 100 / bytesTotal) : 0;
            // Exchange stores the new percent and returns the old one. When they match nothing
            // changes on screen, so the UI thread gets at most one post per percent step rather
            // than one per chunk.
            if (pct == Interlocked.Exchange(ref lastPercent, pct)) return;
            BeginInvoke(new Action(() =>
            {
                bar.Value = pct;
                status.Text = "Downloading... " + FormatSize(done) + " of " + FormatSize(bytesTotal);
            }));
        }

        private static string FormatSize(long b)
        {
            // Uses binary units: 5,242,880 bytes gives 5.0 MB. Anything below 1 MB is whole
            // kilobytes rounded down with a minimum of 1, so 500 bytes shows as 1 KB.
            if (b >= 1024L * 1024 * 1024) return (b / (1024.0 * 1024 * 1024)).ToString("0.00") + " GB";
            if (b >= 1024 * 1024) return (b / (1024.0 * 1024)).ToString("0.0") + " MB";
            return Math.Max(1, b / 1024) + " KB";
        }

        private async Task CheckAsync()
        {
            // Both buttons stay off while a pass runs, so a second pass cannot start on top of
            // this one.
            play.Enabled = repair.Enabled = false;
            bar.Value = 0;
            try
            {
                SetStatus("Checking for updates...");
                manifest = await updater.FetchAsync(cts.Token);

                SetStatus("Checking the game files...");
                // File checking runs off the UI thread and each report is posted back. When all is
                // zero for an empty list the bar shows 100; 30 of 120 shows 25.
                UpdatePlan plan = await Task.Run(() => updater.Plan(manifest, delegate (int done, int all)
                {
                    BeginInvoke(new Action(() =>
                    {
                        bar.Value = all == 0 ? 100 : done * 100 / all;
                        status.Text = "Checking the game files... " + done + " of " + all;
                    }));
                }, cts.Token));

                // The checked state is saved before the player is asked, so the work of this check
                // is kept even if the update is refused.
                await Task.Run(updater.SaveState);

                // Everything is there; nothing to ask or copy.
                bar.Value = 100;
                if (!plan.Any)
                {
                    SetStatus("Version " + manifest.Version + ". Everything is up to date.");
                    play.Enabled = GameInstalled;
                    repair.Enabled = true;
                    return;
                }

                // With no files needed, the plan is either a launcher update or deletions only.
                // The launcher wording wins when both hold.
                string amount = plan.Needed.Count > 0
                    ? plan.Needed.Count + " file" + (plan.Needed.Count == 1 ? "" : "s") + ", " + FormatSize(plan.Bytes)
                    : plan.LauncherOutdated ? "a new launcher" : "old files to remove";
                string question = !GameInstalled
                    ? Config.Title + " is not installed in this folder yet. Download it now (" + amount + ")?" +
                        "\n\nFolder: " + updater.GameDir
                    : "An update for " + Config.Title + " is ready: version " + manifest.Version +
                        " (" + amount + ").\n\nUpdate now?";
                // Refusing changes nothing on disk and lets the player start the installed
                // version.
                if (MessageBox.Show(this, question, Text, MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    SetStatus("Update to version " + manifest.Version + " is waiting. Restart the launcher to install it.");
                    play.Enabled = GameInstalled;
                    repair.Enabled = true;
                    return;
                }

                bytesDone = 0;
                // At least 1, so the percent has a non-zero divisor even for a plan with no bytes,
                // such as one with deletions only.
                bytesTotal = Math.Max(1, plan.Bytes);
                lastPercent = -1;
                bar.Value = 0;
                // The launcher is replaced first. When it was the only change, the new copy starts
                // straight away without a second question.
                if (plan.LauncherOutdated)
                {
                    SetStatus("Updating the launcher...");
                    await updater.ReplaceLauncherAsync(manifest, Progress, cts.Token);
                    // This is the whole update when the launcher itself was the only thing wrong or old.
                    if (plan.Needed.Count == 0 && plan.ToDelete.Count == 0) {
                        RestartLauncher(false);
                        return;
                    }
                }
                if (plan.Needed.Count > 0 || plan.ToDelete.Count > 0)
                    await updater.ApplyAsync(plan, Progress, cts.Token);

                bar.Value = 100;
                SetStatus("Version " + manifest.Version + " is installed.");
                // After the files are applied, the player chooses whether to restart now.
                RestartLauncher(true);
            }
            catch (SignatureException bad)
            {
                SetStatus(bad.Message + " Nothing was installed. Tell Robin.");
                play.Enabled = GameInstalled;
            }
            catch (OperationCanceledException)
            {
                // The form is closing.
            }
            catch (UnauthorizedAccessException)
            {
                SetStatus("This folder is read-only for the launcher. Move the game" +
                    " folder somewhere you can write to (for example Documents\\Games), not into Program Files.");
                play.Enabled = GameInstalled;
            }
            catch (IOException ex) when (ex.HResult == -2147024864 || ex.HResult == -2147024863)
            {
                // Game is running, folder is in use by another process.
                SetStatus("A game file is in use. Close the game, then click \"Check all files\".");
                // Play stays disabled here; only the check button is offered, so the player can
                // retry after the game is closed.
                repair.Enabled = true;
            }
            catch (Exception ex)
            {
                // Any other failure still leaves the installed game playable if its start program
                // is present.
                SetStatus("Could not update: " + ex.Message +
                    (GameInstalled ? " You can still play the installed version." : ""));
                play.Enabled = GameInstalled;
                repair.Enabled = true;
            }
        }

        private void RestartLauncher(bool ask)
        {
            // "No" leaves the installed update in place; the restart happens next time.
            if (ask && MessageBox.Show(this, "The update is installed. Restart the launcher now?", Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
            {
                play.Enabled = GameInstalled;
                repair.Enabled = true;
                return;
            }
            // The new copy gets --updated, which makes Program wait up to 15 seconds for the
            // mutex. This copy holds that mutex until its form closes and Main releases it.
            Process.Start(new ProcessStartInfo(updater.ExePath, "--updated") { UseShellExecute = false, WorkingDirectory = updater.GameDir });
            Close();
        }

        private void StartGame()
        {
            // Without a list, as after a failed fetch, the fixed program name and fixed arguments
            // are used instead.
            string exe = manifest != null
                ? Manifest.Local(updater.GameDir, manifest.StartExe)
                : Path.Combine(updater.GameDir, "TClient.exe");
            string args = manifest != null ? manifest.StartArgs : "203.0.113.10 4816 1";
            // UseShellExecute must be false for the EnvironmentVariables change below to reach the
            // game process.
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, WorkingDirectory = updater.GameDir };
            // The variable is set only in the game's start information, not in the launcher's own
            // environment.
            if (Config.SafeRenderingOption && safe.Checked)
                psi.EnvironmentVariables["SELTEVEL_SKINNING"] = "original";
            try
            {
                Process.Start(psi);
                // The launcher closes only once the game has started; if starting fails, it stays
                // open and shows the reason.
                Close();
            }
            catch (Exception ex)
            {
                SetStatus("The game did not start: " + ex.Message);
            }
        }
    }
}
