using JalleDex.Core;
using Microsoft.Win32;

namespace JalleDex.Host;

// Start-with-Windows through the Run key: no service, admin rights or installer, and the whole mechanism is
// this one registry value.
internal static class StartWithWindows
{
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";

    // The entry is named after the program's versioned name.
    private static readonly string Name = HostVersion.ProgramName(TrayHost.AppVersion);

    // Quoted, since the executable's path is somewhere the player put it and any part of it can hold a space.
    private static string Command => "\"" + Environment.ProcessPath + "\"";

    // Only an entry that points at the host counts. A key that cannot be read is taken as not set.
    internal static bool IsSet()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(Key);
            // The match is a substring, not the current path. An entry pointing at another copy of
            // JalleDex.Host counts as set, and one under this name pointing elsewhere does not.
            return key?.GetValue(Name) is string command
                   && command.Contains("JalleDex.Host", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            HostLog.Write(ex, "while reading the Windows startup entry");
            return false;
        }
    }

    internal static void Set(bool wanted)
    {
        try
        {
            // The Run key is opened, not created. If it is missing, OpenSubKey returns null.
            using var key = Registry.CurrentUser.OpenSubKey(Key, true);
            if (key == null)
            {
                HostLog.Text("Windows would not let JalleDex change whether it starts with Windows, so nothing changed.");
                return;
            }

            if (wanted)
            {
                // Any existing value under this name is overwritten, pointing it at this
                // executable.
                key.SetValue(Name, Command);
                HostLog.Text("JalleDex will start with Windows.");
                HostLog.Debug("Startup entry: " + Command);
            }
            else
            {
                // Removing an entry that is not there is not treated as an error.
                key.DeleteValue(Name, throwOnMissingValue: false);
                HostLog.Text("JalleDex will no longer start with Windows.");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            HostLog.Write(ex, "while changing the Windows startup entry");
        }
    }

    // The registry is believed: when the settings disagree with it, they are corrected and saved.
    internal static bool Reconcile(HostSettings settings)
    {
        // IsSet answers false when the key cannot be read, so an unreadable key turns the setting
        // off and saves that.
        bool isSet = IsSet();
        if (settings.StartWithWindows == isSet)
        {
            return false;
        }

        HostLog.Debug($"The startup entry is {(isSet ? "present" : "absent")}, and the " +
                      $"settings said {settings.StartWithWindows}. Believing the registry.");
        settings.StartWithWindows = isSet;
        // Settings are saved only when they disagreed. The true result tells the caller they
        // changed.
        settings.Save();
        return true;
    }
}
