namespace WebPStudio.Core;

public static class SafePaths
{
    /// <summary>
    /// Gives the full path of a user's path. An empty path, one that Path.GetFullPath refuses and a
    /// Windows device path (\\.\ or \\?\, with either slash) raise Error.Path.
    /// </summary>
    public static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Replace('/', '\\') is var windows && (windows.StartsWith(@"\\.\") || windows.StartsWith(@"\\?\")))
        {
            throw TextCatalog.Argument("Error.Path");
        }

        try
        {
            return Path.GetFullPath(path);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw TextCatalog.Argument("Error.Path");
        }
    }
}
