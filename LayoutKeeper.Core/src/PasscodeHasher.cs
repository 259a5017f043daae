using System.Security.Cryptography;

namespace LayoutKeeper.Core;

/// <summary>
/// One passcode's fingerprint: a salt, the hash of the passcode made with it, and the
/// number of iterations used.
/// </summary>
public sealed record PasscodeHash(string Salt, string Hash, int Iterations);

/// <summary>
/// One personal layout library on this device: its own saved layouts and, optionally, its
/// own passcode and recovery proof.
/// </summary>
public sealed record UserProfile(
    string Id,
    string Name)
{
    /// <summary>
    /// Null means this library opens without a passcode.
    /// </summary>
    public PasscodeHash? Passcode { get; init; }

    public PasscodeHash? Recovery { get; init; }

    public string? Email { get; init; }

    /// <summary>True when switching into this person's library needs their passcode.</summary>
    public bool HasPasscode => Passcode is not null;
}

/// <summary>
/// The persisted roster of libraries plus who is signed in. A fresh one holds no libraries
/// and names "main" as the current one.
/// </summary>
public sealed record UsersFile
{
    /// <summary>
    /// Set to an empty array, never null, by the constructor, so a fresh roster can be enumerated
    /// straight away.
    /// </summary>
    public IReadOnlyList<UserProfile> Users { get; init; }

    /// <summary>
    /// This defaults to "main" even though no profile with that Id exists yet.
    /// </summary>
    public string Current { get; init; }

    /// <summary>Whether a passcode is asked for at sign-in.</summary>
    public bool AskAtSignIn { get; init; }

    /// <summary>
    /// A parameterless constructor, so a roster can be created empty and filled through the init
    /// properties.
    /// </summary>
    public UsersFile()
    {
        Users = Array.Empty<UserProfile>();
        Current = "main";
    }
}
