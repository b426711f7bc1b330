/*
 * Holds launcher UI preferences persisted as JSON in the launcher state folder, and manages the
 * per-user Run registry entry for autostart. Load never throws: a missing, unreadable or null file
 * yields defaults, and errors are logged. Save writes a temporary file and then moves it over the
 * real one, so an interrupted write leaves the previous file intact.
 */
using Microsoft.Win32;
using System.Text.Json;
using ValsaLor.Engine;

namespace ValsaLor
{
    internal sealed class UiSettings
    {
        public bool CloseToTray { get; set; } = true;
        public bool StartWithWindows { get; set; }
        public bool TrayHintShown { get; set; }
        public string ChatCharacter { get; set; } = "";

        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunName = "ValsaLor";

        private static string PathFor => Path.Combine(LauncherProfile.StateRoot, "launcher-ui.json");

        internal static UiSettings Load()
        {
            try
            {
                if (File.Exists(PathFor))
                    return JsonSerializer.Deserialize<UiSettings>(File.ReadAllText(PathFor)) ?? new UiSettings();
            }
            catch (Exception ex) { Log.Write("UI settings: " + ex.Message); }
            return new UiSettings();
        }

        internal void Save()
        {
            try
            {
                Directory.CreateDirectory(LauncherProfile.StateRoot);
                File.WriteAllText(PathFor + ".tmp", JsonSerializer.Serialize(this));
                File.Move(PathFor + ".tmp", PathFor, true);
            }
            catch (Exception ex) { Log.Write("UI settings: " + ex.Message); }
        }

        // Autostart is a real Run-key entry pointing at this exe.
        internal static void ApplyStartWithWindows(bool on)
        {
            try
            {
                // CreateSubKey opens the Run key for writing, creating it if it is absent.
                using var key = Registry.CurrentUser.CreateSubKey(RunKey, true)!;
                // The exe path is quoted so that spaces in it survive, and --tray is passed for
                // autostarted launches.
                if (on) key.SetValue(RunName, "\"" + Environment.ProcessPath + "\" --tray");
                else if (key.GetValue(RunName) != null) key.DeleteValue(RunName, false);
            }
            catch (Exception ex) { Log.Write("Start with Windows: " + ex.Message); }
        }

        internal static bool StartWithWindowsRegistered()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey);
                // Only a string value counts as registered. A missing key, a missing value or any
                // error yields false.
                return key?.GetValue(RunName) is string;
            }
            catch (Exception) { return false; }
        }
    }
}
