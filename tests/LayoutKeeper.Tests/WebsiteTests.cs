using LayoutKeeper.Core;

namespace LayoutKeeper.Tests;

public class WebsiteTests
{
    [Fact]
    public async Task EmailedPasscodeCodeReachesTheMail()
    {
        var folder = Path.Combine(Path.GetTempPath(), "lk-website-" + Guid.NewGuid().ToString("N"));
        using var server = StubServer.Start("website.py", folder);
        using var http = new HttpClient();
        var code = new PasscodeCheck().NewEmailCode();

        var error = await PasscodeRecovery.SendEmailCodeAsync(http, new Uri(server.Address, "api/lock-code"), "ann@example.com", code);

        Assert.Null(error);
        var mail = File.ReadAllText(Path.Combine(folder, "mail"));
        Assert.Contains("To: ann@example.com", mail);
        Assert.Contains(code, mail);
        Directory.Delete(folder, true);
    }
}
