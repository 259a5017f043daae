namespace LayoutKeeper.Core;

/// <summary>
/// The starting pages a browser window opens with. Reopening a page in the window it was captured
/// from would clobber whatever is there, so they open in windows of their own. The link is normalised
/// here and touches nothing it doesn't recognise.
/// </summary>
public static class BrowserPages
{
    public const int MaxPages = 20;

    public static bool Supports(WindowSnapshot window) =>
        RemoteDesktop.IsBrowser(window.ProcessPath) && !RemoteDesktop.IsRemote(window);

    /// <summary>An address as a browser would read it, or null when it can't be one.</summary>
    public static string? Normalize(string text)
    {
        var value = text.Trim().Trim('<', '>');

        // Whitespace, quotes and control characters are refused, since the result is quoted into a
        // command line by Arguments.
        if (value.Length == 0 || value.Length > 2000 || value.Any(c => char.IsWhiteSpace(c) || c == '"' || char.IsControl(c))) return null;

        if (!value.Contains("://", StringComparison.Ordinal)) value = "https://" + value;

        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)) return null;
        if (uri.Scheme is not ("http" or "https")) return null;
        // A single-label host such as "intranet" is refused, except localhost.
        if (!uri.Host.Contains('.') && uri.Host != "localhost") return null;

        return uri.AbsoluteUri;
    }

    /// <summary>Whatever was split out of pasted text, in order, without duplicates.</summary>
    public static IReadOnlyList<string> Parse(string text)
        => text.Split(new[] { '\r', '\n', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
               .Select(Normalize).OfType<string>()
               .Distinct(StringComparer.Ordinal)
               .Take(MaxPages)
               .ToList();

    /// <summary>The pages of a profile, normalised again — a setting may have been edited by hand.</summary>
    public static IReadOnlyList<string> Clean(IReadOnlyList<string>? pages)
        => (pages ?? Array.Empty<string>()).OfType<string>().Select(Normalize).OfType<string>()
            .Distinct(StringComparer.Ordinal).Take(MaxPages).ToList();

    /// <summary>The arguments for opening <paramref name="pages"/> in fresh windows.</summary>
    public static string Arguments(IReadOnlyList<string> pages)
        => "--new-window " + string.Join(" ", Clean(pages).Select(p => "\"" + p + "\""));

    /// <summary>Whether an Arguments string is one this would have written, rather than the browser's own.</summary>
    public static bool IsPagesLaunch(string? openWith) => openWith?.Contains("--new-window ", StringComparison.Ordinal) == true;
}
