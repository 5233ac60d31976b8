/*
 * Holds the dotted file extensions that find-in-files skips as binary. The set ignores case, so
 * ".PNG" and ".png" are both skipped, and it is read-only from outside the class.
 */
namespace ZalnoLin.EditorCore;

public static class FindInFilesDefaults
{
    /// <summary>
    /// Dotted extensions of files never searched as text, compared ignoring case.
    /// </summary>
    public static readonly IReadOnlySet<string> BinaryExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".pdb", ".obj", ".o", ".a", ".lib", ".so", ".dylib", ".bin", ".class", ".jar", ".pyc",
        ".zip", ".gz", ".tgz", ".bz2", ".xz", ".7z", ".rar", ".tar", ".iso", ".dmg", ".msi",
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".ico", ".webp", ".tif", ".tiff", ".pdf",
        ".mp3", ".mp4", ".wav", ".avi", ".mov", ".mkv", ".flac", ".ogg",
        ".woff", ".woff2", ".ttf", ".otf", ".eot", ".db", ".sqlite",
    };
}
