using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using LayoutKeeper.Core.Interop;

namespace LayoutKeeper.Core;

/// <summary>
/// Checks a downloaded setup package's signature before it's run: the file has to pass
/// Windows's trust check and be signed by the publisher.
/// </summary>
public static class InstallerSignature
{
    /// <summary>The publisher the installer is accepted from - the subject on its signing
    /// certificate, as it reads there rather than as it's spelled in the project file.</summary>
    public const string Publisher = "DraveTix";

    /// <summary>Whether the file is properly signed, with a certificate whose subject - taken
    /// the way the installer names its signer - is the publisher. A file that isn't signed at all
    /// counts just the same as one signed by someone else.</summary>
    public static bool IsFromPublisher(string path, string publisher)
    {
        // The trust check comes first because reading the certificate below does not verify it. A
        // file that fails the check never reaches the name comparison.
        if (!File.Exists(path) || !IsTrusted(path))
            return false;
        try
        {
            // This reads only the signer's certificate. Its simple name, usually the subject's
            // common name, is what is compared, ignoring case.
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            return string.Equals(
                certificate.GetNameInfo(X509NameType.SimpleName, false),
                publisher,
                StringComparison.OrdinalIgnoreCase);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return false;
        }
    }

    /// <summary>Throws - after taking the still-downloaded file off disk, since it won't be
    /// looked at again - when the file isn't from <see cref="Publisher"/>.</summary>
    public static void EnsureFromPublisher(string path)
    {
        if (IsFromPublisher(path, Publisher))
            return;
        AppLog.Info($"Update: {Path.GetFileName(path)} isn't signed by {Publisher}; not run");
        // A failed delete is ignored so the exception below is always thrown and the file is never
        // run.
        try { File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        throw new InvalidDataException(L.T("The downloaded update was damaged or altered, so it wasn't installed. Please try again later."));
    }

    private static bool IsTrusted(string path)
    {
        // One verification with the generic verify action, followed at once by the call that
        // releases the state the verification kept.
        var info = new NativeMethods.WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<NativeMethods.WINTRUST_FILE_INFO>(), pcwszFilePath = path };
        var infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(info, infoPtr, fDeleteOld: false);
            var data = new NativeMethods.WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<NativeMethods.WINTRUST_DATA>(),
                dwUIChoice = NativeMethods.WTD_UI_NONE,
                dwUnionChoice = NativeMethods.WTD_CHOICE_FILE,
                pFile = infoPtr,
                dwStateAction = NativeMethods.WTD_STATEACTION_VERIFY,
            };
            var action = NativeMethods.WINTRUST_ACTION_GENERIC_VERIFY_V2;
            // Only a result of zero counts as trusted. An unsigned file, a revoked certificate and
            // an untrusted root all give nonzero.
            var result = NativeMethods.WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            data.dwStateAction = NativeMethods.WTD_STATEACTION_CLOSE;
            // The close call has to follow every verify, whatever it returned, to release the
            // state it kept. Its own result is ignored.
            NativeMethods.WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            return result == 0;
        }
        finally
        {
            // This frees the copy of the path string that StructureToPtr allocated, before the
            // block holding it is freed.
            Marshal.DestroyStructure<NativeMethods.WINTRUST_FILE_INFO>(infoPtr);
            Marshal.FreeHGlobal(infoPtr);
        }
    }
}
