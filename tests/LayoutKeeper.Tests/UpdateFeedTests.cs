/*
 * Checks that UpdateChecker reports an update when a local version.json names a version above the
 * running one. The test writes a three-byte installer, hashes it, and points the feed and the
 * installer at file: URIs, so no web server is needed.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LayoutKeeper.Core;

namespace LayoutKeeper.Tests;

public class UpdateFeedTests
{
    [Fact]
    public async Task NewerVersionInAFeedFileIsAnUpdate()
    {
        var dir = CoreRulesTests.TempFolder();
        try
        {
            // The feed names an installer next to it by file: address, with its SHA-256.
            var installer = Path.Combine(dir, "LayoutKeeper-Setup.exe");
            File.WriteAllBytes(installer, [1, 2, 3]);
            string sha256;
            using (var sha = SHA256.Create())
                sha256 = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(installer))).Replace("-", "");
            var feed = Path.Combine(dir, "version.json");
            File.WriteAllText(feed, JsonSerializer.Serialize(new { version = "9.0.0", url = new Uri(installer).AbsoluteUri, sha256 }));

            using var http = new HttpClient();
            // Feed version 9.0.0 is above the running 1.0.0, so Update is set and Error stays
            // null.
            var check = await UpdateChecker.CheckAsync(http, new Uri(feed), new Version(1, 0, 0));

            Assert.Null(check.Error);
            Assert.Equal("9.0.0", check.Update?.Version);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
