using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace LayoutKeeper.Core;

/// <summary>
/// What happens when the passcode will not do: an email, and the way back in it is for. A
/// passcode that could be retried for ever might as well be 0000 — four digits is ten thousand
/// tries, which a script makes in seconds — so wrong ones buy a wait, and the wait doubles up to
/// a quarter of an hour.
/// </summary>
public static class PasscodeRecovery
{
    /// <summary>Wrong passcodes that cost no wait.</summary>
    public const int FreeTries = 5;

    /// <summary>How long the first charged attempt waits.</summary>
    public static readonly TimeSpan FirstWait = TimeSpan.FromSeconds(30);
    /// <summary>The longest wait, however many tries.</summary>
    public static readonly TimeSpan LongestWait = TimeSpan.FromMinutes(15);

    /// <summary>
    /// How long the emailed code is honoured for — short, because it travels the least safe road
    /// of the two.
    /// </summary>
    public static readonly TimeSpan EmailCodeLasts = TimeSpan.FromMinutes(15);

    /// <summary>Wrong tries the emailed code allows before it is dropped.</summary>
    public const int EmailCodeTries = 5;

    /// <summary>How long to wait after this many consecutive wrong attempts.</summary>
    public static TimeSpan WaitAfter(int wrongTries) =>
        wrongTries < FreeTries ? TimeSpan.Zero
                               : TimeSpan.FromTicks(FirstWait.Ticks << Math.Min(wrongTries - FreeTries, 10))
                                            is var doubled && doubled > LongestWait
                                     ? LongestWait : doubled;

    /// <summary>Whether this looks like an address a code can be sent to.</summary>
    public static bool LooksLikeEmail(string? text) =>
        text is { Length: > 0 and <= 254 } && Regex.IsMatch(text.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    /// <summary>An address with most of its name hidden, which is how the program says so back.</summary>
    public static string MaskEmail(string email)
    {
        int at = email.IndexOf('@');
        return at > 0 ? email[0] + "•••" + email[at..] : "•••";
    }

    /// <summary>A six-digit code.</summary>
    public static string NewEmailCode()
    {
        byte[] bytes = new byte[4];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
        // Four random bytes taken modulo a million; D6 keeps leading zeros, so 42 becomes "000042"
        // and every code is six characters.
        return (BitConverter.ToUInt32(bytes) % 1_000_000u).ToString("D6");
    }

    /// <summary>The code as it was meant to be typed, whatever spaces the finder of it added.</summary>
    public static string NormalizeEmailCode(string code) => new(code.Where(c => c is >= '0' and <= '9').ToArray());

    /// <summary>Has the website send the code to the address.</summary>
    /// <returns>Null when the code has been sent, otherwise what went wrong in words.</returns>
    public static async Task<string?> SendEmailCodeAsync(HttpClient http, Uri endpoint, string email,
        string code, CancellationToken cancellationToken = default)
    {
        // Serialized by hand so the property names stay lowercase as written.
        string body = System.Text.Json.JsonSerializer.Serialize(new { email, code, language = L.Current });
        try
        {
            using var content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await http.PostAsync(endpoint, content, cancellationToken);

            if (response.IsSuccessStatusCode) return null;

            string answer = await response.Content.ReadAsStringAsync(cancellationToken);
            try
            {
                using var json = System.Text.Json.JsonDocument.Parse(answer);
                // An error the website names is passed on as it is; otherwise the status number is
                // reported.
                if (json.RootElement.TryGetProperty("error", out var error) && error.GetString() is { Length: > 0 } hinted)
                    return hinted;
            }
            catch (System.Text.Json.JsonException) { // no body, or one that says nothing — the status code will say which
            }
            // Reached both for an answer with no error field and for a body that is not JSON.
            return L.T("The website answered {0}.", (int)response.StatusCode);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // A timeout shows as TaskCanceledException, so it is reported the same as no
            // connection.
            return L.T("Couldn't reach layoutkeeper.com. Check the internet connection.");
        }
    }
}
