using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;

namespace LayoutKeeper.Core;

/// <summary>
/// The words a person with a paid license leaves as a testimonial: a name to show, a rating and a
/// comment. The rules (a required name, a rating from 1 to 5 and a comment) live here, apart from
/// the windows and the network.
/// </summary>
public sealed record Review(string Name, int Rating, string Comment)
{
    /// <summary>The most letters of the name the server keeps.</summary>
    public const int MaxName = 40;

    /// <summary>Long enough for a few sentences, short enough that one message cannot flood the inbox.</summary>
    public const int MaxComment = 1000;

    /// <summary>
    /// The first word of the name, or null when there is none or it ends with a dot (an initial).
    /// </summary>
    public string? FirstName
    {
        // Trimmed, empty pieces are dropped, so leading, trailing or doubled spaces never yield an
        // empty first word; a name of only spaces gives null.
        get
        {
            var first = Name.Split(' ').Select(p => p.Trim()).Where(p => p.Length > 0).FirstOrDefault();
            if (first == null || first.EndsWith('.')) return null;
            return first;
        }
    }

    /// <summary>
    /// Null when the review can be sent, otherwise the first thing that is missing. Nothing further
    /// than this is checked here.
    /// </summary>
    public string? Problem()
    {
        // The checks run in this order, so with several gaps only the name's message comes back.
        // Lengths against MaxName and MaxComment are not checked here.
        if (string.IsNullOrWhiteSpace(Name)) return L.T("Enter a name to show.");
        if (Rating is < 1 or > 5) return L.T("Choose a rating from 1 to 5 stars.");
        if (string.IsNullOrWhiteSpace(Comment)) return L.T("Write a few words for your review.");
        return null;
    }

    /// <summary>The name shown publicly: their first name and an initial, for example "Jane D."; don't put their full name on the site without asking.
    /// With a single word or none, whatever was entered is what is used, since there is no separate part to invent.</summary>
    public static string DisplayName(string customerName)
    {
        // A null name counts as empty. For "jane  van doe" the parts are "jane", "van", "doe",
        // giving "jane D.": the first word is kept as typed and only the last word's initial is
        // upper-cased.
        var parts = (customerName ?? "").Split(' ').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
        return parts.Length switch
        {
            0 => "",
            1 => parts[0],
            _ => $"{parts[0]} {char.ToUpper(parts[^1][0])}.",
        };
    }

    /// <summary>The key as the server counts it, so the same key wrote both.
    /// Not the key itself, which unlocks the app; hashed, so nothing stored reads back to it.</summary>
    public static string LicenseId(string licenseKey)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(licenseKey.Trim())));

    /// <summary>
    /// Posts the review to the server. A conflict means the server already has a review for this licence
    /// (told apart from a failure, so the message can say that the words are already in); any other
    /// success status means it was sent, and everything else, including a network error or a cancel, is a failure.
    /// </summary>
    public async Task<ReviewSendResult> SendAsync(HttpClient http, Uri endpoint, string licenseKey, string instanceId, string appVersion, CancellationToken cancellationToken = default)
    {
        try
        {
            // The raw key goes into the body, not LicenseId. Name and comment are trimmed for
            // sending, while Problem tested them untrimmed, so surrounding spaces never reach the
            // server.
            using var reply = await http.PostAsJsonAsync(endpoint, new
            {
                name = Name.Trim(),
                rating = Rating,
                comment = Comment.Trim(),
                licenseKey,
                instanceId,
                appVersion,
                language = L.Current,
            }, cancellationToken);
            AppLog.Info($"Review: server answered {(int)reply.StatusCode}");
            // Conflict is tested before IsSuccessStatusCode; both are needed to keep "already
            // there" apart from "sent" and "failed".
            return reply.StatusCode == HttpStatusCode.Conflict ? ReviewSendResult.AlreadyReviewed
                 : reply.IsSuccessStatusCode ? ReviewSendResult.Sent
                 : ReviewSendResult.Failed;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            AppLog.Info($"Review: couldn't send ({e.GetType().Name})");
            return ReviewSendResult.Failed;
        }
    }
}
