/*
 * Keeps the license, a license-ended marker and the trial start on disk. The license and trial
 * start are encrypted with Windows data protection for the current user, and the trial start is
 * also mirrored as a binary value under the current user's registry key. A read that cannot open,
 * access or decrypt its data returns null rather than throwing, so callers treat damaged data as
 * absent. LicenseDirectory moves the license and the ended marker, while the trial file stays in
 * the data directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace LayoutKeeper.Core.Licensing;

public sealed class ProtectedLicenseStorage : ILicenseStorage
{
    /// <summary>
    /// Mixed into every Protect and Unprotect call. Data protected with other entropy, or by
    /// another Windows user, fails to decrypt and reads as absent.
    /// </summary>
    private static readonly byte[] Entropy = "LayoutKeeper license v1"u8.ToArray();
    private readonly string _directory;
    private readonly string _registryKeyPath;

    private const string DefaultRegistryKey = @"Software\LayoutKeeper Strip";
    private const string TrialValueName = "TrialStart";

    public ProtectedLicenseStorage(string? directory = null, string? registryKeyPath = null)
    {
        _directory = directory ?? AppPaths.DataDirectory;
        _registryKeyPath = registryKeyPath ?? DefaultRegistryKey;
    }

    // Without an override the licence is kept with the rest of the program's data.
    public string? LicenseDirectory { get; set; }

    private string LicensePath => Path.Combine(LicenseDirectory ?? _directory, "license.dat");
    /// <summary>
    /// The trial file ignores LicenseDirectory, so moving the license neither resets nor moves the
    /// trial record.
    /// </summary>
    private string TrialPath => Path.Combine(_directory, "trial.dat");
    private string EndedPath => Path.Combine(LicenseDirectory ?? _directory, "license-ended.txt");

    public bool LicenseEnded
    {
        // The marker's presence is its whole state, and its content is always empty.
        get => File.Exists(EndedPath);
        set
        {
            if (!value)
            {
                // File.Delete does not throw for a file that is already gone, so clearing the flag
                // twice works.
                File.Delete(EndedPath);
            }
            else
            {
                // The license directory may not exist yet when the flag is first set.
                Directory.CreateDirectory(Path.GetDirectoryName(EndedPath)!);
                File.WriteAllText(EndedPath, "");
            }
        }
    }

    public StoredLicense? LoadLicense()
    {
        string? json = ReadProtected(LicensePath);
        if (json == null)
        {
            return null;
        }

        try
        {
            // A stored JSON null also deserializes to null, so callers get the same result as for
            // a missing file.
            return JsonSerializer.Deserialize<StoredLicense>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void SaveLicense(StoredLicense license) =>
        WriteProtected(LicensePath, JsonSerializer.Serialize(license));

    public void DeleteLicense() => File.Delete(LicensePath);

    /// <summary>
    /// Returns the first moment this machine ran LayoutKeeper, and records it in two places so that
    /// deleting one of them is not enough to restart the trial. If the system clock is wound back below
    /// the recorded start, the start moves back to <paramref name="now"/>: the trial can be shortened,
    /// never extended.
    /// </summary>
    public DateTimeOffset GetOrCreateTrialStart(DateTimeOffset now)
    {
        // Each copy is read on its own. A missing, undecryptable or unparsable copy counts as
        // absent.
        DateTimeOffset? fromFile = ParseDate(ReadProtected(TrialPath));
        DateTimeOffset? fromRegistry = ParseDate(ReadRegistry());

        DateTimeOffset[] known = new[] { fromFile, fromRegistry }.Where(d => d.HasValue).Select(d => d!.Value)
            .ToArray();
        // The earlier of the recorded starts wins, and with neither copy known the trial starts
        // now. Example: the file holds a start ten days ago and the registry copy was deleted. The
        // start stays ten days ago, and only the registry is rewritten.
        DateTimeOffset start = known.DefaultIfEmpty(now).Min();
        if (start > now)
        {
            start = now; // clock wound back below a recorded start
        }

        string written = start.ToString("O");
        // A copy is rewritten only when it differs from the chosen start, which also restores a
        // deleted copy. A null copy never equals a start, so it is always written.
        if (fromFile != start)
        {
            WriteProtected(TrialPath, written);
        }

        if (fromRegistry != start)
        {
            WriteRegistry(written);
        }

        return start;
    }

    /// <summary>
    /// Matches the "O" round-trip format written above. Null or malformed text gives null.
    /// </summary>
    private static DateTimeOffset? ParseDate(string? text) =>
        DateTimeOffset.TryParse(text, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTimeOffset value)
            ? value
            : null;

    private static string? ReadProtected(string path)
    {
        try
        {
            // The existence check lets a missing file read as null without raising an exception.
            return File.Exists(path) ? Unprotect(File.ReadAllBytes(path)) : null;
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void WriteProtected(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Protect(text));
    }

    private string? ReadRegistry()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(_registryKeyPath);
            // A value that is not binary is cast to null and treated as absent.
            byte[]? data = key?.GetValue(TrialValueName) as byte[];
            return data != null ? Unprotect(data) : null;
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException
            or System.Security.SecurityException)
        {
            return null;
        }
    }

    private void WriteRegistry(string text)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(_registryKeyPath);
        key.SetValue(TrialValueName, Protect(text), RegistryValueKind.Binary);
    }

    private static byte[] Protect(string text) =>
        ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Entropy, DataProtectionScope.CurrentUser);

    private static string Unprotect(byte[] data) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser));
}
