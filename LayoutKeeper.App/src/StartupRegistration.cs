using Microsoft.Win32;

namespace LayoutKeeper.App;

/// <summary>Starting LayoutKeeper with Windows: its value in the user's Run key.</summary>
internal static class StartupRegistration
{
    /// <summary>What a start with Windows passes, so the sign-in restore knows it is one.</summary>
    public const string Argument = "--startup";

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "LayoutKeeper";

    /// <summary>Whether LayoutKeeper starts when this user signs in.</summary>
    public static bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(ValueName) is string;
        }
    }

    /// <summary>Writes or removes the Run value for this program file.</summary>
    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
        {
            key.SetValue(ValueName, $"\"{Application.ExecutablePath}\" {Argument}");
        }
        else
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}
