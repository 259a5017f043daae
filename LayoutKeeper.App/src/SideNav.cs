using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>Names and glyphs for the Settings nav and everything else that shows an icon from
/// Windows' icon font.</summary>
internal static class SideNav
{
    /// <summary>What a page called <paramref name="name"/> is shown as, in the user's language.</summary>
    public static string Display(string name) => L.T(name);

    /// <summary>The text that draws the icon font's glyph at <paramref name="code"/>.</summary>
    public static string Icon(int code) => char.ConvertFromUtf32(code);

    /// <summary>A glyph that is already text stays as it is.</summary>
    public static string Icon(string glyph) => glyph;

    /// <summary>Windows' icon font (Segoe MDL2 Assets) at <paramref name="size"/> points.</summary>
    public static Font IconFont(float size) => new("Segoe MDL2 Assets", size);
}
