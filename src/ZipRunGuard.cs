/*
 * Detects a launch from a temp folder or from an incomplete package and, with the user's consent,
 * installs a full copy under the local application data Programs folder and starts it. Handle
 * drives the flow: a check, a task dialog, a small progress form that runs InstallAsync on a
 * worker thread, then a launch of the installed exe. InstallAsync builds everything in a sibling
 * .new folder, either by copying the running folder if it is complete or by downloading and
 * extracting a package. It swaps the result into place and adds a desktop shortcut.
 */
using System.Diagnostics;
using System.IO.Compression;
using ValsaLor.Engine;

namespace ValsaLor
{
    // If a user launches from inside a ZIP or a temporary copy, offer to install
    // a proper copy and start that instead.
    internal static class ZipRunGuard
    {
        internal static string InstallRoot => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "Zensazo");
        internal static string InstalledExe => Path.Combine(InstallRoot, "ValsaLor", "ValsaLor.exe");

        internal static bool RunningFromZip(out string why)
        {
            why = "";
            var dir = AppContext.BaseDirectory;
            // A folder counts as temp if it lies under the user temp path or contains any \Temp\
            // segment. Both comparisons ignore case.
            bool temp = dir.StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase)
                        || dir.Contains(@"\Temp\", StringComparison.OrdinalIgnoreCase);
            // The package counts as complete only if both runtime\python.exe and a setup folder
            // sit next to the exe.
            var complete = File.Exists(Path.Combine(dir, "runtime", "python.exe"))
                           && Directory.Exists(Path.Combine(dir, "setup"));
            // When both conditions apply, why reports the temp reason.
            if (temp) why = "temp folder: " + dir; else if (!complete) why = "package incomplete: " + dir;
            return temp || !complete;
        }

        // Returns true if we handled it (caller should exit).
        internal static bool Handle()
        {
            // Past this point Handle returns true in every case, including cancel and install
            // failure, so the caller exits either way.
            if (!RunningFromZip(out var why)) return false;
            Log.Write("Started from a ZIP/temp folder (" + why + ").");
            Diagnostics.SendNow("zip-run", why);

            var install = new TaskDialogButton("Extract and open ValsaLor", true);
            var page = new TaskDialogPage
            {
                Caption = "ValsaLor",
                Heading = "Please extract first",
                Text = "ValsaLor was opened from inside the downloaded ZIP file, so it can't run properly.\n\nPress the button below and it will install itself on this PC, add a desktop shortcut and open.",
                Buttons = { install, TaskDialogButton.Cancel },
                Icon = TaskDialogIcon.Information,
                AllowCancel = true,
            };
            if (TaskDialog.ShowDialog(page) != install) return true;
            try
            {
                using var f = new Form { Text = "ValsaLor", Width = 420, Height = 120, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, ControlBox = false };
                f.Controls.Add(new Label { Text = "Installing ValsaLor… (this can take a minute)", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter });
                Exception? err = null;
                // The install starts once the form is visible. Any exception is captured and
                // rethrown after Application.Run returns, so the catch below reports it.
                f.Shown += async (_, _) =>
                {
                    try { await Task.Run(InstallAsync); } catch (Exception ex) { err = ex; }
                    // Closing the form ends Application.Run on both success and failure.
                    f.Close();
                };
                Application.Run(f);
                if (err != null) throw err;
                // The installed copy is started as a separate process through the shell.
                Process.Start(new ProcessStartInfo(InstalledExe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(InstalledExe)! })?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Write("Zip install failed: " + ex);
                Diagnostics.SendNow("zip-install-failed", ex.ToString());
                MessageBox.Show("Could not install automatically: " + ex.Message + "\n\nPlease right-click the downloaded ZIP, choose \"Extract All…\", then open ValsaLor.exe from the extracted folder.",
                    "ValsaLor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return true;
        }

        private static async Task InstallAsync()
        {
            // A leftover staging folder from an earlier attempt is removed first.
            var stage = InstallRoot + ".new";
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            Directory.CreateDirectory(stage);

            var self = AppContext.BaseDirectory.TrimEnd('\\');
            if (File.Exists(Path.Combine(self, "runtime", "python.exe")) && Directory.Exists(Path.Combine(self, "setup")))
            {
                // The copy goes into a ValsaLor subfolder, which is the layout InstalledExe
                // expects.
                CopyDir(self, Path.Combine(stage, "ValsaLor"));
            }
            else
            {
                // The local copy is incomplete. Fetch the launcher package.
                var tmp = Path.Combine(LauncherProfile.StateRoot, "downloads");
                Directory.CreateDirectory(tmp);
                // A random file name avoids clashing with any leftover download.
                var zip = Path.Combine(tmp, "ValsaLor-" + Guid.NewGuid().ToString("N") + ".zip");
                try
                {
                    using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(10) };
                    using (var s = await http.GetStreamAsync("https://service.example/dl.php?f=launcher"))
                    using (var o = File.Create(zip)) await s.CopyToAsync(o);
                    // The archive must have a ValsaLor folder at its root, and the check below
                    // enforces this.
                    ZipFile.ExtractToDirectory(zip, stage, true);
                }
                finally { try { File.Delete(zip); } catch (Exception) { } }
            }

            if (!File.Exists(Path.Combine(stage, "ValsaLor", "ValsaLor.exe")))
                throw new IOException("The download did not contain ValsaLor.exe.");

            // From another copy we can replace the whole installed folder directly.
            if (Directory.Exists(InstallRoot)) Directory.Delete(InstallRoot, true);
            // The staging folder is moved in only after it passes the exe check, so a download
            // without the exe never touches the installed folder.
            Directory.Move(stage, InstallRoot);
            CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ValsaLor.lnk"), InstalledExe);
        }

        /// <summary>
        /// Recursively copies every file and subfolder, overwriting files that already exist.
        /// </summary>
        private static void CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var f in Directory.GetFiles(from))
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
            foreach (var d in Directory.GetDirectories(from))
                CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
        }

        internal static void CreateShortcut(string lnk, string target)
        {
            // Uses the WScript.Shell COM object through late binding. If that object is not
            // registered, no shortcut is made and no error is raised.
            var t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) return;
            dynamic shell = Activator.CreateInstance(t)!;
            dynamic sc = shell.CreateShortcut(lnk);
            sc.TargetPath = target;
            sc.WorkingDirectory = Path.GetDirectoryName(target);
            // The ,0 suffix selects the first icon embedded in the exe.
            sc.IconLocation = target + ",0";
            sc.Description = "ValsaLor";
            sc.Save();
        }
    }
}
