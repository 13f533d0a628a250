/*
 * Stores the chosen interface language code in a small text file, by default under local
 * application data. Load returns "en" when the file is missing, too large, unreadable or holds an
 * unsupported code. Save accepts only supported codes and replaces the file through a temporary
 * copy.
 */
using System.IO;

namespace WebPStudio.App;

public sealed class LanguagePreference
{
    private readonly string _path;

    public LanguagePreference(string? filePath = null)
    {
        _path = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WebPStudio",
            "language.txt");
    }

    public string Load()
    {
        try
        {
            using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Files over 16 bytes are rejected before any reading.
            if (stream.Length > 16) return "en";
            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
            var code = reader.ReadToEnd().Trim();
            return WebPStudio.Core.TextCatalog.IsSupported(code) ? code : "en";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return "en";
        }
    }

    public bool Save(string code)
    {
        if (!WebPStudio.Core.TextCatalog.IsSupported(code)) return false;
        string? temporary = null;
        try
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(_path))!;
            Directory.CreateDirectory(directory);
            // The temporary file sits in the target directory so the move stays within one volume.
            temporary = Path.Combine(directory, $".language-{Guid.NewGuid():N}.tmp");
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(System.Text.Encoding.UTF8.GetBytes(code));
                // The bytes are flushed to disk before the file is swapped in.
                stream.Flush(true);
            }
            File.Move(temporary, _path, true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        finally
        {
            // After a successful move the temporary path no longer exists, and deleting a missing
            // file does not throw.
            if (temporary is not null)
            {
                try { File.Delete(temporary); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            }
        }
    }
}
