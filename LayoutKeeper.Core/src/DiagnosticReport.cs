using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LayoutKeeper.Core;

/// <summary>
/// Everything the diagnostic report needs, captured up front so the formatter is a
/// pure function and can be tested without a display or a settings file.
/// </summary>
public sealed record DiagnosticFacts(
    string AppVersion,
    string Build,
    string Windows,
    string License,
    int Users,
    IReadOnlyList<MonitorSnapshot> Monitors,
    IReadOnlyList<Layout> Layouts,
    AppSettings Settings,
    string Log);

/// <summary>
/// The diagnostic report: the app, the machine, the monitors it sees, the saved layouts
/// and settings, and the log, with user-specific paths anonymized.
/// </summary>
public static class DiagnosticReport
{
    /// <summary>
    /// Only the most recent part of the log is included, so the report stays small.
    /// </summary>
    public const int LogLimit = 200_000;

    /// <summary>
    /// Builds the whole report and anonymizes it as a single last step, so user paths in the log,
    /// layout names or monitor fields are masked too.
    /// </summary>
    public static string Format(DiagnosticFacts facts)
    {
        static string OnOff(bool value) => value ? "on" : "off";

        var report = new StringBuilder();
        report.AppendLine($"LayoutKeeper {facts.AppVersion} ({facts.Build})");
        report.AppendLine($"Windows {facts.Windows}");
        report.AppendLine($"License: {facts.License}");
        report.AppendLine($"Users: {facts.Users}");

        report.AppendLine();
        report.AppendLine($"Monitors ({facts.Monitors.Count}):");
        foreach (var m in facts.Monitors)
        {
            // Dpi is a raw DPI value, so the percentage is computed from it.
            var scale = m.Dpi > 0 ? $"{m.Dpi * 100 / 96}%" : "?";
            report.AppendLine($"  {m.DeviceName} {(m.IsPrimary ? "primary " : "")}{m.Bounds} scale {scale}, work area {m.WorkArea}, {m.FriendlyName ?? "(no name)"}, EDID {m.EdidId ?? "?"}");
            report.AppendLine($"    id {m.Id ?? "(none)"}");
        }

        var settings = facts.Settings;
        report.AppendLine();
        report.AppendLine($"Layouts ({facts.Layouts.Count}), default {(settings.DefaultLayout is not null ? "\"" + settings.DefaultLayout + "\"" : "none")}:");
        foreach (var layout in facts.Layouts)
        {
            // Windows marked for relaunch only count when the layout itself relaunches missing
            // apps; otherwise none reopen.
            var reopen = layout.RelaunchMissingApps ? layout.Windows.Count(w => w.Relaunch) : 0;
            report.AppendLine($"  \"{layout.Name}\": {layout.Monitors.Count} monitor(s), {layout.Windows.Count} window(s), {reopen} reopen, {layout.Windows.Count(w => w.State == WindowState.Minimized)} minimized, " +
                              $"hotkey {layout.Hotkey ?? "none"}, saved {layout.SavedAt:yyyy-MM-dd HH:mm}");
        }

        report.AppendLine();
        report.AppendLine(
            $"Settings: monitor changes {settings.AutoRestore}, sign-in delay {(settings.SignInDelaySeconds is int d ? $"{d} s" : "automatic")}, " +
            $"remember windows {OnOff(settings.RememberWindows)}, screenshots {OnOff(settings.ShowScreenshots)}, update layout automatically {OnOff(settings.AutoUpdateLayout)} (every {(settings.AutoUpdateMinutes > 0 ? $"{settings.AutoUpdateMinutes} min" : "30 s")}), " +
            $"close other windows {(settings.CloseOtherWindows is bool c ? OnOff(c) : "not asked yet")}, documents {settings.CloseDocuments}, " +
            $"minimized {settings.MinimizedWindows}, ignored apps {settings.IgnoredApps.Count}, language {settings.Language ?? "Windows'"}");

        report.AppendLine();
        report.AppendLine("--- Log ---");
        // Appended without a trailing newline, so the report ends exactly where the log ends.
        report.Append(facts.Log);

        return Anonymize(report.ToString());
    }

    /// <summary>
    /// User-specific paths are replaced before anyone sees them: the local and roaming
    /// application data folders and the user folder become %LOCALAPPDATA%, %APPDATA% and
    /// %USERPROFILE%, and whatever follows them is cut off except for an executable's name.
    /// The user name itself becomes %USERNAME%.
    /// </summary>
    public static string Anonymize(string text)
    {
        // Local and roaming data sit under the user folder, so they are replaced before it;
        // otherwise %USERPROFILE% would swallow them and their distinct tokens would never appear.
        var folders = new[]
        {
            (Path: Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Token: "%LOCALAPPDATA%"),
            (Path: Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Token: "%APPDATA%"),
            (Path: Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Token: "%USERPROFILE%"),
        };
        foreach (var (path, token) in folders)
        {
            // An empty path or a drive root would match far too much.
            if (path.Length > 3)
            {
                // The tail stops at a line break, a quote, a pipe or an angle bracket, so a path
                // inside a sentence or an attribute does not eat the text after it.
                text = Regex.Replace(text, Regex.Escape(path) + @"(\\[^\r\n""'|<>]*)?",
                    m => m.Groups[1].Success ? ShortenPath(token, m.Groups[1].Value) : token,
                    RegexOptions.IgnoreCase);
            }
        }

        // Names of one or two letters are left alone, since they would match inside ordinary words
        // and tokens.
        if (Environment.UserName is { Length: > 2 } name)
        {
            // Word boundaries keep a name like "ann" from being replaced inside "announce".
            text = Regex.Replace(text, @"\b" + Regex.Escape(name) + @"\b", "%USERNAME%", RegexOptions.IgnoreCase);
        }

        return text;
    }

    public static string ReadLog()
    {
        // Shares read, write and delete, so the log can be read while the app is still writing or
        // rotating it; an unreadable or missing file counts as empty.
        static string ReadShared(string path)
        {
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return "";
            }
        }

        var current = ReadShared(AppLog.FilePath);
        // The previous log is read only when the current one is under the limit, and goes first so
        // the combined text stays in time order.
        if (current.Length < LogLimit)
        {
            // The most recent part of a log is the part worth having, but a fresh one is
            // still thin, and the previous one holds what came before it.
            var previous = Path.Combine(Path.GetDirectoryName(AppLog.FilePath)!, "log.old.txt");
            current = ReadShared(previous) + current;
        }

        // Keeps the last LogLimit characters; a 250,000-character log loses its first 50,000, and
        // the "..." marks the cut.
        return current.Length <= LogLimit
            ? current
            : "...\r\n" + current[^LogLimit..];
    }

    /// <summary>
    /// The facts gathered from the running app, formatted as the report.
    /// </summary>
    public static string Gather(LayoutService service, int users, string appVersion, string build, string license)
    {
        var windows = $"{Environment.OSVersion.Version}, {(Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit")}, {CultureInfo.CurrentUICulture.Name}";
        var monitors = DisplayEnumerator.GetMonitors();
        var layouts = service.LoadAllDefaultFirst();
        var settings = service.Settings.Load();
        var log = ReadLog();
        return Format(new DiagnosticFacts(appVersion, build, windows, license, users, monitors, layouts, settings, log));
    }

    /// <summary>
    /// Posts a report to the website.
    /// Returns <c>null</c> on success; otherwise the message to show the user.
    /// </summary>
    public static async Task<string?> SendAsync(HttpClient http, Uri endpoint, string message, string email, string report,
        string appVersion, CancellationToken cancellationToken = default)
    {
        // The request always sends vskey as an empty string.
        var body = JsonSerializer.Serialize(new
        {
            message,
            email,
            report,
            version = appVersion,
            vskey = "",
        });

        try
        {
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(endpoint, content, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                return null;
            }

            // The website explains a refusal in its own words.
            var detail = await response.Content.ReadAsStringAsync();
            try
            {
                using var document = JsonDocument.Parse(detail);
                // Only a non-empty string "error" property is passed on; any other body falls
                // through to the status code message.
                if (document.RootElement.TryGetProperty("error", out var error) &&
                    error.GetString() is { Length: > 0 } text)
                {
                    return text;
                }
            }
            catch (JsonException)
            {
            }

            return L.T("The website answered {0}.", (int)response.StatusCode);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return L.T("Couldn't reach layoutkeeper.com. Check the internet connection.");
        }
    }

    // The rest of a path under an anonymized folder is cut off, except an executable's
    // name and whatever follows it, which identifies the program.
    internal static string ShortenPath(string folder, string rest)
    {
        // Takes the first segment ending in ".exe"; "\Programs\Tool\tool.exe --x" becomes
        // "%LOCALAPPDATA%\...\tool.exe --x".
        var exe = Regex.Match(rest, @"[^\\]+\.exe\b", RegexOptions.IgnoreCase);
        return exe.Success
            ? folder + @"\...\" + exe.Value + rest[(exe.Index + exe.Length)..]
            : folder + @"\...";
    }
}
