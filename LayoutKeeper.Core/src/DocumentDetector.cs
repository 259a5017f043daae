using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.RegularExpressions;
using LayoutKeeper.Core.Interop;
namespace LayoutKeeper.Core;
/// <summary>
/// Works out which document a window has open, from the ways Windows exposes that.
///
/// Each source is read only when the previous one found nothing, because
/// enumerating the running-object table is the expensive one. Whatever
/// is found is written into the snapshot - and
/// the profile is what gets restored from.
/// </summary>
public static class DocumentDetector
{
/// <summary>
/// Applications that show no document of their own: browsers, the shell,
/// consoles and terminals, chat and mail clients, and this program itself.
/// Whatever their command lines or the running-object table say, it is not
/// a document they have open.
/// </summary>
private static readonly HashSet<string> NotDocumentApps = new(StringComparer.OrdinalIgnoreCase)
{
"chrome.exe", "msedge.exe", "firefox.exe", "brave.exe", "opera.exe", "vivaldi.exe",
"iexplore.exe", "explorer.exe", "applicationframehost.exe",
"powershell.exe", "pwsh.exe", "cmd.exe", "conhost.exe", "windowsterminal.exe",
"claude.exe",
"layoutkeeper.exe", "dotnet.exe",
"outlook.exe", "teams.exe", "ms-teams.exe", "slack.exe", "discord.exe", "whatsapp.exe",
"zoom.exe",
};

/// <summary>A drive-qualified path with an extension, ending at white space or the end of the title.</summary>
private static readonly Regex PathInTitle = new(@"[A-Za-z]:\\[^""*?<>|\r\n]+?\.\w{1,8}(?=\s|$)", RegexOptions.CultureInvariant);

/// <summary>
/// What can separate a file name from the rest of a title: "plan.tex - TeXstudio",
/// "main.rs — C:\src\project", "ReadMe.txt [Markdown] - Notepad", "consent.py @ PyCharm".
/// The first four also count when they come before the name.
/// </summary>
private static readonly string[] AfterName = { " - ", " – ", " — ", " | ", " [", " @ ", " (", ": " };

/// <summary>
/// Whether the window could be showing a document at all.
///
/// This is the early-out ahead of all the real work: it reads the window's own
/// exe and rules out the applications that show no document.
/// </summary>
public static bool MightShowDocument(WindowSnapshot window)
{
// A window whose executable path could not be read is never treated as showing a document.
if (window.ProcessPath.Length == 0)
return false;
return !NotDocumentApps.Contains(Path.GetFileName(window.ProcessPath));
}

/// <summary>The full path in the title, if the application put one there.</summary>
public static string? FullPathIn(string title)
{
var match = PathInTitle.Match(title);
return match.Success ? match.Value : null;
}

/// <summary>
/// Whether the title names this file.
///
/// Title bars show the name either alone or together with the application:
/// "onboard.tex - TeXstudio", "foo.cpp - Microsoft Visual Studio", "Notes.txt — Notepad".
/// A leading '*' or '●' (unsaved edits) is ignored, and the comparison is
/// case-insensitive, as file names on Windows are.
///
/// Without its extension the name counts only when it is at least three characters long.
/// </summary>
public static bool TitleNames(string title, string fileName)
{
// The title is the name, or the name followed by a separator, or ends in a
// separator followed by the name.
static bool Names(string shown, string name)
{
if (shown.Equals(name, StringComparison.OrdinalIgnoreCase)
|| shown.Equals(name + "*", StringComparison.OrdinalIgnoreCase)) // unsaved edits
return true;

return AfterName.Any(after => shown.StartsWith(name + after, StringComparison.OrdinalIgnoreCase)
|| shown.StartsWith(name + "*" + after, StringComparison.OrdinalIgnoreCase))

// "Application - name": only the first four separators are looked at here.
|| AfterName.Take(4).Any(before => shown.EndsWith(before + name, StringComparison.OrdinalIgnoreCase));
}

// Spaces are trimmed too, so "* notes.txt" compares as "notes.txt".
var unmodified = title.TrimStart('*', '●', ' ');
var baseName = Path.GetFileNameWithoutExtension(fileName);

return Names(unmodified, fileName)
|| baseName.Length >= 3 && Names(unmodified, baseName);
}
/// <summary>The first of <paramref name="paths"/> whose file name the title shows.</summary>
public static string? FirstNamedIn(string title, IEnumerable<string> paths) =>
paths.FirstOrDefault(path => TitleNames(title, Path.GetFileName(path)));

/// <summary>
/// Every fully qualified path named on a command line.
///
/// Words are split at spaces outside double quotes; the quotes themselves are dropped,
/// and the first word - the executable - is skipped.
/// </summary>
public static IReadOnlyList<string> PathsIn(string commandLine)
{
var words = new List<string>();
var quoted = false;
var word = new StringBuilder();
var first = 0;
// The added space flushes the last word through the same branch as every other word.
var withTrailingSpace = commandLine + " ";
for (var i = 0; i < withTrailingSpace.Length; i++)
{
var c = withTrailingSpace[i];

if (c == '"') quoted = !quoted;
else if (c == ' ' && !quoted)
{
if (word.Length > 0)
{
// first counts every non-empty word, so only the first is skipped as the executable, whether or
// not it is a path.
if (first++ > 0 && Path.IsPathFullyQualified(word.ToString()))
words.Add(word.ToString());
}
word.Clear();
}
else
word.Append(c);
}
return words;
}
/// <summary>
/// Fills in the files that windows have open, for the snapshots that have none yet.
///
/// The running-object table and the recent-files list are read at most once
/// and shared by all windows.
/// </summary>
public static IReadOnlyList<WindowSnapshot> Fill(
IReadOnlyList<OpenWindow> windows, IReadOnlyList<WindowSnapshot> snapshots)
{
try
{
IReadOnlyList<string>? announced = null, recent = null;
// Select is lazy, so announced and recent stay null until the first window that reaches those
// steps; ToList forces it inside the try.
return windows.Select((window, i) =>
{
var snapshot = snapshots[i];
// Snapshots that already carry a document, or cannot show one, pass through unchanged.
if (snapshot.OpenWith != null || !MightShowDocument(snapshot))
return snapshot;
var found = Find(window, snapshot, ref announced, ref recent);
return found == null ? snapshot
: snapshot with { OpenWith = found, OpenWithOrigin = OpenWithOrigin.Detected };
}).ToList();
}
catch (Exception ex) when (ex is COMException or IOException or UnauthorizedAccessException or ArgumentException or InvalidCastException)
{
// One more source of window information; it failing leaves the windows as they were.
AppLog.Info($"Couldn't look for documents: {ex.GetType().Name}");
// Any failure discards every window's result found so far, not only the failing one.
return snapshots;
}
}

static string? Find(OpenWindow window, WindowSnapshot snapshot,
ref IReadOnlyList<string>? announced, ref IReadOnlyList<string>? recent)
{
var title = snapshot.Title;
if (title.Length == 0)
return null;

// 1. A full path in the title, verified to exist.
var pathInTitle = FullPathIn(title);
if (pathInTitle != null
&& TitleNames(title.Replace(pathInTitle, Path.GetFileName(pathInTitle)), Path.GetFileName(pathInTitle))
&& Exists(pathInTitle))
return pathInTitle;

// 2. A file named on the process's own command line.
NativeMethods.GetWindowThreadProcessId(window.Handle, out var processId);
var commandLine = CommandLineOf(processId);
if (commandLine != null)
{
// Only existing files are offered, and the title must name one of them; the first match wins.
var found = FirstNamedIn(title, PathsIn(commandLine).Where(Exists));
if (found != null)
return found;
}

// 3. What applications have announced in the running-object table.
announced ??= RunningDocuments();
var named = FirstNamedIn(title, announced);
// Existence is checked only for the match, since the table can list many files.
if (named != null && Exists(named))
return named;

// Notepad's saved tabs.
if (NotepadTabs.IsNotepad(snapshot))
{
var tab = FirstNamedIn(title, NotepadTabs.SavedFiles().Where(Exists));
if (tab != null)
return tab;
}

// 4. Windows' own list of recently used files - accepted only when the file
// would open with this window's application.
recent ??= RecentNames();
var shortcut = FirstNamedIn(title, recent);
// The list holds shortcut paths, so matching works on the shortcut's name, which is the document's
// name.
if (shortcut == null) return null;

var target = ShortcutTarget(shortcut);
// The target must exist and open with this window's executable, else a recent file from another
// application would be taken.
if (target == null || !Exists(target) || !OpensWith(target, snapshot))
return null;
return target;
}
/// <summary>
/// Whether a file exists. Network paths are taken as existing without asking,
/// because asking a share that is gone can take a long time.
/// </summary>
static bool Exists(string path) => path.StartsWith(@"\\", StringComparison.Ordinal) || File.Exists(path);

/// <summary>
/// The application a document type is registered to open with: the executable, and
/// the application user model id when the registration names a packaged application
/// (an id containing '!').
///
/// The "Open with" dialog is not an application, so it gives no executable.
/// </summary>
public static (string? Executable, string? FriendlyName) DefaultAppFor(string file)
{
const int AssocStrAppId = 21;

var extension = Path.GetExtension(file);
if (string.IsNullOrEmpty(extension))
return (null, null);

string? AssocString(int what)
{
var length = 1024u;
var buffer = new StringBuilder((int)length);
var hr = NativeMethods.AssocQueryString(0, what, extension, null, buffer, ref length);
// A zero HRESULT with an empty buffer also counts as no answer.
return hr == 0 && buffer.Length > 0 ? buffer.ToString() : null;
}

var appId = AssocString(AssocStrAppId);
var executable = AssocString(NativeMethods.ASSOCSTR_EXECUTABLE);

// OpenWith.exe means no application is registered for the extension.
if (executable != null && string.Equals(Path.GetFileName(executable), "OpenWith.exe", StringComparison.OrdinalIgnoreCase))
executable = null;

// Only ids with '!' are kept, since those name a packaged application.
return (executable, appId != null && appId.Contains('!') ? appId : null);
}

/// <summary>
/// Whether a file would open with the window's application.
///
/// This is what the recent-files route needs: a recently used file that opens with
/// some other application is not evidence of anything.
/// </summary>
static bool OpensWith(string file, WindowSnapshot window)
{
// A packaged application has no executable path to compare with.
if (window.AppUserModelId != null)
return true;

var length = 1024u;
var buffer = new StringBuilder((int)length);
return NativeMethods.AssocQueryString(0, NativeMethods.ASSOCSTR_EXECUTABLE, Path.GetExtension(file), null, buffer, ref length) == 0
&& string.Equals(Path.GetFileName(buffer.ToString()), Path.GetFileName(window.ProcessPath), StringComparison.OrdinalIgnoreCase);
}

/// <summary>The command line a process was started on, or null when it cannot be read.</summary>
static string? CommandLineOf(uint processId)
{
var handle = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
if (handle == IntPtr.Zero)
return null;

// 64 KB holds the UNICODE_STRING header plus its text, whose length field is itself a 16-bit byte
// count.
var buffer = Marshal.AllocHGlobal(0x10000);
try
{
// The buffer receives a UNICODE_STRING followed by its characters.
if (NativeMethods.NtQueryInformationProcess(handle, NativeMethods.ProcessCommandLineInformation, buffer, 0x10000, out _) != 0)
return null;
// Length counts bytes, so halve it for characters; the buffer pointer sits at IntPtr.Size after
// the header.
var length = (ushort)Marshal.ReadInt16(buffer); // bytes; pointer is x64-aligned
return length == 0 ? null : Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer, IntPtr.Size), length / 2);
}
finally
{
Marshal.FreeHGlobal(buffer);
// The handle closes only after the buffer is read, and on every exit past OpenProcess.
NativeMethods.CloseHandle(handle);
}
}

/// <summary>Every file an application has announced to the running-object table.</summary>
static IReadOnlyList<string> RunningDocuments()
{
var paths = new List<string>();

if (NativeMethods.GetRunningObjectTable(0, out var runningObjects) != 0
|| NativeMethods.CreateBindCtx(0, out var context) != 0)
return paths;
try
{
runningObjects.EnumRunning(out var enumerator);
var monikers = new IMoniker[1];

// Next returns S_OK only while it filled the single slot; anything else ends the walk.
while (enumerator.Next(1, monikers, IntPtr.Zero) == 0)
{
try
{
monikers[0].GetDisplayName(context, null, out var displayName);
// Item monikers append "!item" to the file path; those are not plain files.
if (Path.IsPathFullyQualified(displayName) && Path.HasExtension(displayName) && !displayName.Contains('!'))
paths.Add(displayName);
}
catch (COMException)
{
// One entry being gone is not a reason to give up on the others.
}
finally
{
// Each moniker is released on every pass, including ones whose name threw.
Marshal.ReleaseComObject(monikers[0]);
}
}

Marshal.ReleaseComObject(enumerator);
}
finally
{
Marshal.ReleaseComObject(context);
Marshal.ReleaseComObject(runningObjects);
}
return paths;
}

/// <summary>The shortcuts in Windows' own 'recent files' folder, newest first, without their ".lnk".</summary>
static IReadOnlyList<string> RecentNames()
{
var folder = Environment.GetFolderPath(Environment.SpecialFolder.Recent);
if (!Directory.Exists(folder))
return Array.Empty<string>();

return new DirectoryInfo(folder).GetFiles("*.lnk")
.OrderByDescending(f => f.LastWriteTimeUtc)
.Select(f => f.FullName[..^".lnk".Length])
.ToList();
}

/// <summary>
/// What a recently used file's shortcut points at, read through WScript.Shell,
/// which is released as soon as it has answered.
/// </summary>
static string? ShortcutTarget(string linkWithoutExtension)
{
var type = Type.GetTypeFromProgID("WScript.Shell");
if (type is null)
return null;

object? shell = null;
try
{
shell = Activator.CreateInstance(type);
// CreateShortcut on an existing .lnk loads it rather than making a new one; the extension is added
// back here.
dynamic link = ((dynamic)shell).CreateShortcut(linkWithoutExtension + ".lnk");
var target = (string)link.TargetPath;
return target.Length > 0 ? target : null;
}
catch (COMException)
{
return null;
}
finally
{
if (shell != null)
Marshal.FinalReleaseComObject(shell);
}
}
}
