using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace LayoutKeeper.Core.Sync;

/// <summary>
/// Puts a store's layouts in sync: publish this PC's layouts into the folder and read the other
/// PCs' back. The store decrypts, so what these methods see and store are plain layouts.
/// Transport is dumb on purpose - keys, files, timestamps move; what they mean is decided here.
/// </summary>
public static class LayoutSync
{
    public const string ManifestName = "manifest.json";

    /// <summary>Moving or renaming a layout then means "the old file is gone" - the sync task enforces it.</summary>
    public static string FileFor(string layoutName)
        => "L-" + ShortHash(layoutName.Trim().ToLowerInvariant()) + ".json";

    public static string PictureFor(string layoutName)
        => "P-" + ShortHash(layoutName.Trim().ToLowerInvariant()) + ".jpg";

    /// <summary>Serialization and hashing of the whole batch on the caller's thread - <see cref="PublishAsync"/> runs this itself.</summary>
    public static IReadOnlyList<(SyncedLayout Entry, byte[] Json, byte[]? Picture)> Prepare(IReadOnlyList<LocalLayout> layouts)
        => layouts.Select(l =>
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(
                l.Layout with { Hotkey = null, Protected = false }, LayoutStore.JsonOptions);
            // File and picture must arrive as a pair, so the hash covers both.
            var sealedHash = l.Picture is null
                ? json
                : [.. json, .. SHA256.HashData(l.Picture)];
            // Hash is over the JSON alone, or the JSON followed by the picture's SHA-256, so a
            // changed picture changes the hash too.
            var entry = new SyncedLayout(l.Layout.Name, l.Layout.SavedAt, l.Layout.Monitors.Count, l.Layout.Windows.Count,
                FileFor(l.Layout.Name), l.Picture is null ? null : PictureFor(l.Layout.Name),
                Convert.ToHexString(SHA256.HashData(sealedHash)));
            return (entry, json, l.Picture);
        }).ToList();

    /// <summary>
    /// Writes only what changed, deletes only what this PC last published and no longer has -
    /// other PCs' folders are never touched. The manifest goes last.
    /// </summary>
    public static async Task<SyncPublishResult> PublishAsync(ISyncStore store, string pcId, string pcName,
        IReadOnlyList<LocalLayout> layouts, string? appVersion = null, CancellationToken cancellationToken = default)
    {
        var pc = store.PcKey(pcId, pcName);
        var previous = await ReadManifestAsync(store, pc, cancellationToken);
        var prepared = Prepare(layouts);

        // ToDictionary would throw on duplicate files, which ReadManifestAsync filters out
        // beforehand.
        var before = previous?.Layouts.ToDictionary(l => l.File, StringComparer.OrdinalIgnoreCase)
                     ?? new Dictionary<string, SyncedLayout>();
        var uploaded = 0;
        foreach (var (entry, json, picture) in prepared)
        {
            // Skipped only when file name, hash and picture name all match, so adding or dropping
            // a picture forces a rewrite even if the JSON is unchanged.
            if (before.TryGetValue(entry.File, out var old) && old.Hash == entry.Hash && old.Picture == entry.Picture)
            {
                continue;
            }

            await store.WriteAsync(pc, entry.File, json, cancellationToken);
            if (picture is not null && entry.Picture is not null)
            {
                await store.WriteAsync(pc, entry.Picture, picture, cancellationToken);
            }

            uploaded++;
        }

        var manifest = new SyncManifest(pcName, DateTimeOffset.Now, prepared.Select(p => p.Entry).ToList())
        {
            AppVersion = appVersion,
        };
        // The manifest is also rewritten when names or their order change without an upload, for
        // example a deleted layout, or when the PC was renamed.
        var wrote = previous is null || uploaded > 0 || previous.PcName != pcName
                    || previous.Layouts.Count != manifest.Layouts.Count
                    || !previous.Layouts.Select(l => l.Name).SequenceEqual(manifest.Layouts.Select(l => l.Name));
        if (wrote)
        {
            // Written after the layout files so a reader never sees manifest entries pointing at
            // files not yet written.
            await store.WriteAsync(pc, ManifestName, JsonSerializer.SerializeToUtf8Bytes(manifest, LayoutStore.JsonOptions),
                cancellationToken);
        }

        // Deletion runs after the new manifest is written, so a reader never finds an entry whose
        // file was already removed.
        var keep = prepared.SelectMany(p => new[] { p.Entry.File, p.Entry.Picture }).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        var removed = 0;
        // Only names listed in this PC's previous manifest are deleted; with no previous manifest
        // nothing is removed.
        foreach (var name in previous?.Layouts.SelectMany(l => new[] { l.File, l.Picture }).OfType<string>() ?? [])
        {
            if (keep.Contains(name))
            {
                continue;
            }

            await store.DeleteAsync(pc, name, cancellationToken);
            removed++;
        }

        return new SyncPublishResult(uploaded, removed, wrote);
    }

    /// <summary>Every PC in the folder but this one, with its manifest - newest first.</summary>
    public static async Task<IReadOnlyList<SyncPc>> OthersAsync(ISyncStore store, string pcId, string pcName,
        CancellationToken cancellationToken = default)
    {
        var own = store.PcKey(pcId, pcName);
        var result = new List<SyncPc>();
        foreach (var pc in await store.ListPcsAsync(cancellationToken))
        {
            // PC keys compare case-insensitively, matching how file names are compared.
            if (string.Equals(pc, own, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var manifest = await ReadManifestAsync(store, pc, cancellationToken);
            if (manifest is not null)
            {
                result.Add(new SyncPc(pc, manifest));
            }
        }

        return result.OrderByDescending(p => p.Manifest.UpdatedAt).ToList();
    }

    /// <returns>null when the file is missing or isn't a layout of this app</returns>
    public static async Task<LocalLayout?> FetchAsync(ISyncStore store, string pc, SyncedLayout entry,
        CancellationToken cancellationToken = default)
    {
        var data = await store.ReadAsync(pc, entry.File, cancellationToken);
        if (data is null)
        {
            return null;
        }

        Layout? layout;
        try
        {
            layout = JsonSerializer.Deserialize<Layout>(data, LayoutStore.JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }

        // Repaired like any other layout that enters the app - a peer's file is as untrusted as one from disk.
        if (layout is null || string.IsNullOrWhiteSpace(layout.Name) || layout.Windows is null || layout.Monitors is null
            || FileRepair.Repair(layout) is not { } repaired)
        {
            return null;
        }

        // A missing picture file gives null here rather than failing the whole layout.
        var picture = entry.Picture is null ? null : await store.ReadAsync(pc, entry.Picture, cancellationToken);
        // The peer's PC has its own monitors - focus point and PC binding only fit around our own,
        // and only after a user looks at it.
        return new LocalLayout(ImportSafety.Clean(repaired), picture);
    }

    /// <summary>null when missing, undecryptable or not a manifest of this app.</summary>
    public static async Task<SyncManifest?> ReadManifestAsync(ISyncStore store, string pc,
        CancellationToken cancellationToken = default)
    {
        byte[]? data;
        try
        {
            data = await store.ReadAsync(pc, ManifestName, cancellationToken);
        }
        // The store decrypts on the way in - a peer with another key must be skipped like
        // garbage, not break the sync for the rest.
        catch (CryptographicException)
        {
            return null;
        }

        if (data is null)
        {
            return null;
        }

        try
        {
            var manifest = JsonSerializer.Deserialize<SyncManifest>(data, LayoutStore.JsonOptions);
            // Format above 1 is a newer manifest this code cannot read, so it is treated as
            // absent.
            if (manifest is null || manifest.Layouts is null || manifest.PcName is null || manifest.Format > 1)
            {
                return null;
            }

            // The rest of the app iterates these entries - null or duplicate files must never get that far.
            return manifest with
            {
                Layouts = manifest.Layouts.OfType<SyncedLayout>()
                    .Where(l => l.Name is not null && l.File is not null && l.Hash is not null)
                    .DistinctBy(l => l.File, StringComparer.OrdinalIgnoreCase).ToList()!,
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string ShortHash(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16].ToLowerInvariant();
}

/// <summary>Sync file encryption.</summary>
public sealed class SyncCrypto
{
    private const byte Version = 1;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private readonly byte[] _key;

    public SyncCrypto(string licenseKey)
    {
        // HKDF-SHA256: the key is the input, "LayoutKeeper sync v1" the salt, "file encryption" the info.
        var hkdf = new HkdfBytesGenerator(new Sha256Digest());
        hkdf.Init(new HkdfParameters(Encoding.UTF8.GetBytes(licenseKey.Trim()),
            Encoding.UTF8.GetBytes("LayoutKeeper sync v1"), Encoding.UTF8.GetBytes("file encryption")));
        hkdf.GenerateBytes(_key = new byte[32], 0, 32);
    }

    public byte[] Encrypt(string pc, string name, byte[] plain)
    {
        // Layout is version byte, 12-byte nonce, 16-byte tag, then ciphertext; a 10-byte file
        // becomes 39 bytes, and empty input still yields 29 bytes.
        var data = new byte[1 + NonceSize + TagSize + plain.Length];
        data[0] = Version;
        var nonce = data.AsSpan(1, NonceSize);
        // A fresh random nonce per call matters because every file shares one key; reusing a nonce
        // under AES-GCM exposes plaintext.
        RandomNumberGenerator.Fill(nonce);
        var aes = new GcmBlockCipher(new AesEngine());
        aes.Init(true, new AeadParameters(new KeyParameter(_key), TagSize * 8, nonce.ToArray(), Context(pc, name)));
        // BouncyCastle writes the ciphertext followed by the tag; the file holds the tag first.
        var sealedText = new byte[plain.Length + TagSize];
        aes.DoFinal(sealedText, aes.ProcessBytes(plain, 0, plain.Length, sealedText, 0));
        Array.Copy(sealedText, plain.Length, data, 1 + NonceSize, TagSize);
        Array.Copy(sealedText, 0, data, 1 + NonceSize + TagSize, plain.Length);
        return data;
    }

    public byte[] Decrypt(string pc, string name, byte[] sealedData)
    {
        // Anything shorter than 29 bytes or with another version byte is rejected as a
        // CryptographicException, the same type a failed tag check gives, so callers handle both
        // alike.
        if (sealedData.Length < 1 + NonceSize + TagSize || sealedData[0] != Version)
        {
            throw new CryptographicException("Not a LayoutKeeper sync file.");
        }

        var plain = new byte[sealedData.Length - 1 - NonceSize - TagSize];
        var aes = new GcmBlockCipher(new AesEngine());
        aes.Init(false, new AeadParameters(new KeyParameter(_key), TagSize * 8, sealedData.AsSpan(1, NonceSize).ToArray(), Context(pc, name)));
        // 29 is 1 + NonceSize + TagSize and 13 is 1 + NonceSize; these literals must move with the
        // constants above. BouncyCastle reads the tag after the ciphertext.
        var input = sealedData.Skip(29).Concat(sealedData.Skip(13).Take(TagSize)).ToArray();
        try { aes.DoFinal(plain, aes.ProcessBytes(input, 0, input.Length, plain, 0)); }
        catch (InvalidCipherTextException e) { throw new CryptographicException(e.Message); }
        return plain;
    }

    private static byte[] Context(string pc, string name) => Encoding.UTF8.GetBytes(pc + "/" + name);
}

/// <param name="Name">As in the app - the list shows it as it prints</param>
/// <param name="File">the name in the feed, invariant</param>
/// <param name="Picture">null when the layout has none</param>
/// <param name="Hash">over the layout (and picture) as they travel</param>
public sealed record SyncedLayout(string Name, DateTimeOffset SavedAt, int Monitors, int Windows,
    string File, string? Picture, string Hash);
