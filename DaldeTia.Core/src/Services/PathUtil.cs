namespace DaldeTia.Core.Services;

public static class PathUtil
{
    /// <summary>Whether <paramref name="file"/> lies inside <paramref name="directory"/> (at any depth).</summary>
    public static bool IsInside(string file, string directory)
    {
        var relative = Path.GetRelativePath(Path.GetFullPath(directory), Path.GetFullPath(file));
        // "." is the directory itself, a rooted result means another drive, and ".." means
        // outside. For example "C:\d\x\f" against "C:\d" gives "x\f", which is inside.
        return relative != "." && !Path.IsPathRooted(relative)
            && relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }
}
