using Microsoft.Win32;

namespace TargetFlow.Startup;

/// <summary>The launch-at-login entry: a value under HKCU\...\Run that starts the program without its window.</summary>
public static class LoginItem
{
    /// <summary>The argument the Run entry passes; Program.Main then keeps the window closed.</summary>
    public const string BackgroundArgument = "--background";

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "TargetFlow";

    public static bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(ValueName) is string;
        }
    }

    public static void Set(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) key.SetValue(ValueName, $"\"{Environment.ProcessPath}\" {BackgroundArgument}");
        else key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
