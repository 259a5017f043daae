/*
 * Runs website.py through StubServer with a temp folder that the stub writes into. The tests then
 * read those files to see what the client sent: an emailed passcode code, and one review per
 * licence.
 */
using LayoutKeeper.Core;

namespace LayoutKeeper.Tests;

public class WebsiteTests
{
    [Fact]
    public async Task EmailedPasscodeCodeReachesTheMail()
    {
        var folder = CoreRulesTests.TempFolder();
        using var server = StubServer.Start("website.py", folder);
        using var http = new HttpClient();
        var code = new PasscodeCheck().NewEmailCode();

        // Address ends in a slash, so the relative path resolves to the server root followed by
        // api/lock-code.
        var error = await PasscodeRecovery.SendEmailCodeAsync(http, new Uri(server.Address, "api/lock-code"), "ann@example.com", code);

        Assert.Null(error);
        var mail = File.ReadAllText(Path.Combine(folder, "mail"));
        Assert.Contains("To: ann@example.com", mail);
        Assert.Contains(code, mail);
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task AReviewIsKeptOnceForEachLicence()
    {
        var folder = CoreRulesTests.TempFolder();
        using var server = StubServer.Start("website.py", folder);
        using var http = new HttpClient();
        var review = new Review("Ann Lee", 5, "Puts my windows back.");

        // As ReviewForm sends it; Mono sends this body chunked, without a length.
        Assert.Equal(ReviewSendResult.Sent, await review.SendAsync(http, new Uri(server.Address, "api/review"), "KEY-1", "pc-1", "1.0"));
        Assert.Contains("Puts my windows back.", File.ReadAllText(Path.Combine(folder, $"review-{Review.LicenseId("KEY-1")}.json")));
        // The same key with spaces around it, sent from another PC, is expected to count as
        // already reviewed, so the licence and not the PC decides whether a review is new.
        Assert.Equal(ReviewSendResult.AlreadyReviewed, await review.SendAsync(http, new Uri(server.Address, "api/review"), " KEY-1 ", "pc-2", "1.0"));
        Directory.Delete(folder, true);
    }
}
