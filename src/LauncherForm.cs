/*
 * Shows one window whose labels and buttons are all recomputed by Lay from a set of fields: the
 * installed Lumi, Ollama's state, the fetched release or its error, the skipped and go-back
 * versions, and the status, progress and busy flag of a running action. In the real window, Start
 * runs when the window is first shown. It keeps installers found in assets, reads the computer
 * through FindComputer, then fetches the latest release. Install and GoBack set busy, run their
 * work on the thread pool, re-read the computer through Installed and clear busy. A change to a
 * field shows only once Lay is called after it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LumiLauncher
{
    // The launcher's one window: what is installed, the offered release, and the buttons that act on
    // them. The real window fills its fields from the computer and the update site; SetDemo fills the
    // same fields by hand, and both lay the window out through Lay.
    public class LauncherForm : Form
    {
        /// <summary>
        /// The release offered by the update site; null until the fetch succeeds, and it stays null
        /// after a failed fetch.
        /// </summary>
        Release latest;
        /// <summary>
        /// Message of the failed fetch; while set, Offered is false and the release line shows it.
        /// </summary>
        string error;
        InstalledApp lumi;
        bool lumiRunning;
        string ollamaExe;
        bool ollamaRunning;
        /// <summary>
        /// Starts empty so Lay hides the status line until there is something to say.
        /// </summary>
        string status = "";
        /// <summary>
        /// Fraction from 0 to 1; Lay turns it into the bar's percent.
        /// </summary>
        double progress;
        /// <summary>
        /// True while Install or GoBack runs; Lay then disables every button but Cancel and shows
        /// the bar.
        /// </summary>
        bool busy;
        /// <summary>
        /// Version the user chose to skip, read from the saved state or set by Skip; compared as an
        /// exact string.
        /// </summary>
        string skipped;
        /// <summary>
        /// Newest kept version older than the installed one, or null, which hides the go-back
        /// button.
        /// </summary>
        string goBack;
        /// <summary>
        /// Made anew by each Install and never cleared, so before the first Install it is null.
        /// </summary>
        CancellationTokenSource cancel;

        readonly Label lumiLine = Line(), ollamaLine = Line(), releaseLine = Line(), notesLine = Line(), statusLine = Line();
        readonly ProgressBar bar = new ProgressBar { Width = 520, Height = 18, Maximum = 100 };
        /// <summary>
        /// The texts of install and back depend on the fields, so Lay sets them.
        /// </summary>
        readonly Button install = Act(), skip = Act("Skip this version"), back = Act(), open = Act("Open Lumi"), stop = Act("Cancel");

        public LauncherForm() : this(false) { }

        /// <summary>A demo window touches no network, file or process; SetDemo gives it its state.</summary>
        public LauncherForm(bool demo)
        {
            Text = "Lumi Launcher " + Config.Version;
            ClientSize = new Size(560, 400);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            var title = Line();
            title.Text = "Lumi";
            title.Font = new Font(Font.FontFamily, 16, FontStyle.Bold);
            notesLine.ForeColor = SystemColors.GrayText;
            var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 12, 0, 0) };
            buttons.Controls.AddRange(new Control[] { install, skip, back, open, stop });
            var page = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(16) };
            page.Controls.AddRange(new Control[] { title, lumiLine, ollamaLine, releaseLine, notesLine, statusLine, bar, buttons });
            Controls.Add(page);

            install.Click += (s, e) => Install();
            skip.Click += (s, e) => Skip();
            back.Click += (s, e) => GoBack();
            open.Click += (s, e) => Open();
            // Cancel reaches only the token Install hands to Releases.Download; the null check
            // covers a press before any Install.
            stop.Click += (s, e) => { if (cancel != null) cancel.Cancel(); };
            // A demo window never runs Start, so nothing is read from the computer or the network.
            if (!demo) Shown += (s, e) => Start();
            // Lays the window out once with empty fields, so it shows sensible text before Start
            // or SetDemo fill them.
            Lay();
        }

        public void SetDemo(Release latest, string error, InstalledApp lumi, bool lumiRunning, string ollamaExe,
            bool ollamaRunning, string status, double progress, bool busy, string skipped, string goBack)
        {
            this.latest = latest; this.error = error; this.lumi = lumi; this.lumiRunning = lumiRunning;
            this.ollamaExe = ollamaExe; this.ollamaRunning = ollamaRunning; this.status = status;
            this.progress = progress; this.busy = busy; this.skipped = skipped; this.goBack = goBack;
            Lay();
        }

        static Label Line()
        {
            // MaximumSize of 520 by 0 wraps long text at 520 pixels and lets the label grow in
            // height as needed.
            return new Label { AutoSize = true, MaximumSize = new Size(520, 0), Margin = new Padding(0, 4, 0, 4) };
        }

        static Button Act(string text = "")
        {
            return new Button { Text = text, AutoSize = true, Margin = new Padding(0, 0, 8, 0) };
        }

        bool Offered
        {
            get { return Config.UpdateUrlIsSet && error == null && latest != null; }
        }

        bool NeedsNewerLauncher
        {
            // An invalid or missing LauncherMin sets no requirement; the IsValid check also keeps
            // Compare from throwing. LauncherMin 1.2.0 against a launcher at 1.1.0 gives Compare
            // 1, so this is true.
            get { return Offered && Versions.IsValid(latest.LauncherMin) && Versions.Compare(latest.LauncherMin, Config.Version) > 0; }
        }

        bool UpToDate
        {
            // Installed 1.0.0 against offered 1.0.0-beta.5 gives Compare 1, so Lumi is up to date;
            // an installed version that isn't valid is never up to date, so the release stays
            // offered.
            get { return Offered && lumi != null && Versions.IsValid(lumi.Version) && Versions.Compare(lumi.Version, latest.Version) >= 0; }
        }

        // Shows the fields as they stand. While busy only Cancel can be pressed.
        void Lay()
        {
            lumiLine.Text = lumi == null ? "Lumi isn't installed on this computer yet."
                : "Lumi " + lumi.Version + " is installed" + (lumiRunning ? " and running." : ".");
            ollamaLine.Text = ollamaExe == null ? "Ollama isn't found on this computer."
                : ollamaRunning ? "Ollama is installed and running." : "Ollama is installed but not running.";
            // Offered is checked first, so latest is non-null before latest.Version is read.
            bool offer = Offered && !NeedsNewerLauncher && !UpToDate && skipped != latest.Version;
            notesLine.Visible = offer;
            // The checks run in this order and the first match wins, so a missing update address
            // hides even a recorded fetch error.
            if (!Config.UpdateUrlIsSet) releaseLine.Text = "This launcher has no update address, so it doesn't check for updates.";
            else if (error != null) releaseLine.Text = "Couldn't check for updates: " + error;
            else if (latest == null) releaseLine.Text = "Checking for updates…";
            else if (NeedsNewerLauncher) releaseLine.Text = "Lumi " + latest.Version + " needs a newer launcher (" + latest.LauncherMin + " or later); download it from Lumi's website.";
            else if (UpToDate) releaseLine.Text = "Lumi " + lumi.Version + " is up to date.";
            else if (!offer) releaseLine.Text = "Lumi " + latest.Version + " is skipped.";
            else
            {
                // Size >> 20 floors to whole MiB: 157,286,400 bytes show as 150 MB.
                releaseLine.Text = "Lumi " + latest.Version + " is ready" + Released() + "  ·  " + (latest.Windows.Size >> 20) + " MB";
                notesLine.Text = latest.Notes ?? "";
            }
            statusLine.Text = status ?? "";
            statusLine.Visible = statusLine.Text.Length > 0;
            bar.Visible = busy;
            // 0.456 becomes 46; a value outside 0 to 1 is clamped to the bar's range.
            bar.Value = Math.Max(0, Math.Min(100, (int)Math.Round(progress * 100)));

            // With latest null the text ends in an empty version, but offer is then false and the
            // button is hidden.
            install.Text = lumi == null ? "Install" : "Update to " + (latest != null ? latest.Version : "");
            install.Visible = offer;
            skip.Visible = offer;
            // Set even when goBack is null, which shows as "Go back to " on a hidden button.
            back.Text = "Go back to " + goBack;
            back.Visible = goBack != null;
            // Open appears only for an installed Lumi that isn't running.
            open.Visible = lumi != null && !lumiRunning;
            stop.Visible = busy;
            install.Enabled = skip.Enabled = back.Enabled = open.Enabled = !busy;
        }

        string Released()
        {
            DateTime when;
            // A missing or unparsable Released date yields an empty string, so the release line
            // simply has no date clause.
            if (!DateTime.TryParse(latest.Released, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out when)) return "";
            return ", released " + when.ToString("d MMMM yyyy", CultureInfo.InvariantCulture);
        }

        async void Start()
        {
            status = "Looking at this computer…";
            Lay();
            try
            {
                // Looks for installers in an assets folder beside the launcher; a failure only
                // changes the status, and Start carries on.
                int imported = await Task.Run(() => Recovery.ImportInstallers(Path.Combine(Application.StartupPath, "assets")));
                status = imported == 0 ? "" : "Kept " + imported + (imported == 1 ? " verified installer" : " verified installers") + " from assets.";
            }
            catch (Exception e) { status = "Couldn't keep the installers in assets: " + e.Message; }
            // Runs before the fetch so the installed version is known when Lay decides what to
            // offer.
            await FindComputer();
            if (Config.UpdateUrlIsSet)
            {
                try
                {
                    var state = LauncherState.Load();
                    // Passes no cancellable token, so the Cancel button can't stop this fetch.
                    latest = await Task.Run(() => Releases.FetchLatest(new Uri(Config.UpdateUrl), state, CancellationToken.None));
                    // Read from the same state object after the fetch returns.
                    skipped = state.Skipped;
                }
                catch (Exception e) { error = e.Message; }
            }
            Lay();
        }

        // Lumi, Ollama, what runs, and the newest kept version older than the installed one.
        async Task FindComputer()
        {
            try
            {
                // The fields are written on the thread pool; Lay reads them only after the await,
                // back on the window's thread.
                await Task.Run(() =>
                {
                    lumi = Installs.FindLumi();
                    lumiRunning = Installs.LumiRunning();
                    ollamaExe = Installs.OllamaExe();
                    // Cleared first, so a go-back version from before an install doesn't outlive
                    // it.
                    goBack = null;
                    // Kept.List sorts oldest first, so the last match is the newest older version:
                    // installed 1.2.0 with 1.0.0, 1.1.0 and 1.2.0 kept gives 1.1.0.
                    if (lumi != null && Versions.IsValid(lumi.Version))
                        foreach (var k in Kept.List())
                            if (Versions.Compare(k.Version, lumi.Version) < 0) goBack = k.Version;
                });
                ollamaRunning = await Installs.OllamaRunning();
            }
            catch (Exception e) { status = e.Message; }
        }

        async void Install()
        {
            // Asks again at the click rather than trusting lumiRunning, since Lumi may have
            // started since the last look.
            if (Installs.LumiRunning())
            {
                status = "Close Lumi before updating her.";
                Lay();
                return;
            }
            // busy goes up before the first Lay, so the buttons are disabled and a second click
            // can't start another run.
            busy = true;
            progress = 0;
            status = "Downloading…";
            cancel = new CancellationTokenSource();
            Lay();
            // Made on the window's thread, so each report runs there; reports arriving after busy
            // drops are ignored so they can't overwrite the final status.
            var report = new Progress<DownloadProgress>(d =>
            {
                if (!busy) return;
                // Done 52,428,800 of 209,715,200 gives 0.25; an unknown Total of 0 gives 0.
                progress = d.Total > 0 ? (double)d.Done / d.Total : 0;
                status = d.Stage == "check" ? "Checking the installer…"
                    : "Downloading  ·  piece " + d.Piece + " of " + d.Pieces + "  ·  " + (d.Done >> 20) + " of " + (d.Total >> 20) + " MB";
                Lay();
            });
            try
            {
                // Copies latest so the background download and the later steps use one release
                // even if the field changes.
                Release r = latest;
                string installer = await Task.Run(() => Releases.Download(new Uri(Config.UpdateUrl), r, Path.Combine(Home.Dir, "downloads"), report, cancel.Token));
                // Keeps the verified installer before running it, so it stays available for going
                // back later.
                Kept.Add(r, installer);
                status = "Installing Lumi " + r.Version + "…";
                Lay();
                // The installer's exit code decides the status that Installed writes.
                await Installed(await Installs.RunAndWait(installer, "/S --updated"));
            }
            catch (OperationCanceledException) { status = "Cancelled. The pieces downloaded so far are kept for next time."; }
            catch (Exception e) { status = e.Message; }
            // Reached on success, failure and cancel alike, so the buttons come back in every
            // case.
            busy = false;
            Lay();
        }

        async Task Installed(int exitCode)
        {
            await FindComputer();
            // Exit code 0 with Lumi still not found counts as an unfinished install.
            status = exitCode == 0 && lumi != null ? "Lumi " + lumi.Version + " is installed."
                : "The installer didn't finish (exit code " + exitCode + ").";
        }

        void Skip()
        {
            try
            {
                var state = LauncherState.Load();
                // latest is non-null here, because the Skip button shows only while a release is
                // offered.
                state.Skipped = latest.Version;
                state.Save();
                // Set only after Save succeeds, so a failed save leaves the release offered.
                skipped = latest.Version;
                status = "Skipped " + skipped + ". I'll offer the next one when it comes.";
            }
            catch (Exception e) { status = e.Message; }
            Lay();
        }

        async void GoBack()
        {
            busy = true;
            progress = 0;
            status = "Going back to Lumi " + goBack + "…";
            Lay();
            try
            {
                // Copies goBack before the background call, since FindComputer may replace the
                // field.
                string version = goBack;
                // Reinstalls the kept version on the thread pool, then re-reads the computer with
                // its exit code.
                await Installed(await Task.Run(() => Recovery.Reinstall(Recovery.ForRepair(version))));
            }
            catch (Exception e) { status = e.Message; }
            busy = false;
            Lay();
        }

        void Open()
        {
            // Starts Lumi directly in its own folder; on success lumiRunning isn't updated, so the
            // window stays as it was until the next look.
            try { Process.Start(new ProcessStartInfo(lumi.Exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(lumi.Exe) }); }
            catch (Exception e) { status = "Couldn't open Lumi: " + e.Message; Lay(); }
        }
    }
}
