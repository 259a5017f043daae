namespace LayoutKeeper.Core;

/// <summary>
/// .NET Core's <c>Path.IsPathFullyQualified</c>, which net48 lacks.
/// </summary>
public static class PathExtensions
{
    extension(Path)
    {
        /// <summary>
        /// True when the path names one place whatever the current drive and folder are: on Windows
        /// a drive with a separator (<c>C:\</c>) or a UNC or device path (<c>\\server</c>, <c>\\?\</c>),
        /// elsewhere any path starting at <c>/</c>. <c>C:a</c> and <c>\a</c> are not.
        /// </summary>
        public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/'
            ? path.StartsWith("/", StringComparison.Ordinal)
            : path.Length >= 2 && path[0] is '\\' or '/'
                ? path[1] is '\\' or '/' or '?'
                : path.Length >= 3 && path[1] == ':' && path[2] is '\\' or '/' && (path[0] | 0x20) is >= 'a' and <= 'z';
    }
}
