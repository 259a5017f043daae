using System.Text.Json;

namespace LayoutKeeper.Core;

/// <summary>
/// One app language: its culture code and the name to show for it. The name is the
/// language's own - "Deutsch" rather than "German (Germany)" - because a language is
/// identified to a person by what it calls itself, and the list has to be readable whatever
/// language the app currently speaks.
/// </summary>
/// <param name="Code">The culture name - what the translation file is written under.</param>
/// <param name="NativeName">The language's own name for itself, as shown in the list.</param>
public sealed record AppLanguage(string Code, string NativeName);

/// <summary>
/// The app's languages. English is the fallback and needs no translation file; every other
/// language is a set of strings embedded in the executable under Lang.
///
/// This is the *app's* language, not the Windows display language: the two are the same by
/// default, because the app starts from <see cref="System.Globalization.CultureInfo.CurrentUICulture"/>,
/// and they part company when the person switches the app.
/// </summary>
public static class L
{
    /// <summary>The culture the app's strings are in right now - English when no translation
    /// is loaded, the code of the loaded translation otherwise.</summary>
    public static string Current { get; private set; } = "en";

    /// <summary>Every language the app ships, English first - the order the choice is shown in.
    /// The names are the languages' own, so the list reads the same in every language: it names
    /// its entries the way a dictionary does, by what each entry calls itself.</summary>
    public static IReadOnlyList<AppLanguage> Languages { get; } =
    [
        new("en", "English"),
        new("de", "Deutsch"),
        new("es", "Español"),
        new("fr", "Français"),
        new("it", "Italiano"),
        new("nl", "Nederlands"),
        new("pl", "Polski"),
        new("pt-BR", "Português (Brasil)"),
        new("tr", "Türkçe"),
        new("ru", "Русский"),
        new("ja", "日本語"),
        new("ko", "한국어"),
        new("zh-Hans", "简体中文"),
        new("zh-Hant", "繁體中文"),
    ];

    /// <summary>
    /// This stays empty until Use is called, so T returns the English text until then.
    /// </summary>
    private static IReadOnlyDictionary<string, string> _text = new Dictionary<string, string>();

    /// <summary>
    /// Makes a culture current: the stated one when it's one the app ships, otherwise the
    /// system's own, otherwise English. A language without a file still switches the app -
    /// it just has nothing to translate yet, so its strings fall through to their English
    /// key, the same as an untranslated string in any language that *is* shipped.
    /// </summary>
    public static void Use(string? code)
    {
        // The code must match a shipped code exactly, including case. Anything else, such as
        // "de-DE", falls back to the system culture rather than to the language it names.
        var chosen = code is not null && Languages.Any(l => l.Code == code) ? code : FromCulture(System.Globalization.CultureInfo.CurrentUICulture.Name);
        Current = chosen;
        _text = Load(chosen);
    }

    /// <summary>The translation of an English string, or the string itself when there is
    /// none - which is what keeps every untranslated string working the way it always has, in
    /// every language but the one it was written in.</summary>
    public static string T(string english) =>
        _text.GetValueOrDefault(english) ?? english;

    /// <summary>The translation of an English format string, filled with its arguments - the
    /// same <c>{0}</c> placeholders the English sentence uses, whatever order the translation
    /// puts them in: every language shares the arguments and the sentences are wrapped around
    /// them differently. A translation written with the wrong number of placeholders falls
    /// back to the English sentence rather than throwing.</summary>
    public static string T(string english, params object[] args)
    {
        // Numbers and dates in the arguments are formatted in the thread's culture, which can
        // differ from the app language in Current.
        try { return string.Format(System.Globalization.CultureInfo.CurrentCulture, T(english), args); }
        catch (FormatException) { return string.Format(System.Globalization.CultureInfo.CurrentCulture, english, args); }
    }

    /// <summary>Which of the shipped languages a system culture name is the right answer for,
    /// or English when it isn't one of them - Chinese resolved by script and region.</summary>
    internal static string FromCulture(string name)
    {
        // Chinese is split by script or region. "zh-TW", "zh-HK", "zh-MO" and anything tagged Hant
        // become zh-Hant. "zh-CN", "zh-SG" and bare "zh" become zh-Hans.
        if (name.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            return name.Contains("Hant", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("TW", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("HK", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("MO", StringComparison.OrdinalIgnoreCase)
                    ? "zh-Hant" : "zh-Hans";
        // Only the part before the first hyphen is matched. "de-AT" gives "de", every Portuguese
        // culture gives "pt-BR", and "sv-SE" or an empty name gives "en".
        var primary = name.Split('-')[0];
        return primary.Equals("pt", StringComparison.OrdinalIgnoreCase) ? "pt-BR"
            : Languages.FirstOrDefault(l => l.Code.Equals(primary, StringComparison.OrdinalIgnoreCase))?.Code ?? "en";
    }

    /// <summary>A language's strings, read from the file embedded in the executable: the app
    /// is a single .exe, so the language has to travel inside it rather than as a loose file
    /// beside it. A language with no file shows everything in English.</summary>
    internal static IReadOnlyDictionary<string, string> Load(string code)
    {
        // English is the language the code is written in: every key is the English
        // text and there is nothing to translate it *to*.
        if (code == "en")
            return new Dictionary<string, string>();
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        // The suffix includes the dot before "Lang", so "de" cannot match a resource whose file
        // name merely ends in "de.json".
        var resource = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith($".Lang.{code}.json", StringComparison.OrdinalIgnoreCase));
        if (resource is null)
            return new Dictionary<string, string>();
        using var stream = assembly.GetManifestResourceStream(resource)!;
        // A file holding JSON null becomes an empty table, so every string shows in English.
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new(); }
        catch (JsonException e)
        {
            // A malformed file is logged and the language still switches, with every string
            // falling back to English.
            AppLog.Info($"Language {code}: couldn't read the translations ({e.Message})");
            return new Dictionary<string, string>();
        }
    }
}
