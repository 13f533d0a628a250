/*
 * Serves localised strings from English, Croatian and German JSON catalogs embedded in the
 * assembly, through one shared instance whose language also sets the process cultures. Lookups
 * fall back to English, and formatting uses the culture of the current language. Exceptions can be
 * tagged with a catalog key so that ForException can later show that message; otherwise it picks
 * one by exception type.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.Text.Json;

namespace WebPStudio.Core;

public sealed record LocalizedMessage(string Key, params object[] Arguments)
{
    /// <summary>
    /// The text is resolved on each call, so a stored message follows later language changes.
    /// </summary>
    public override string ToString() => TextCatalog.Get(Key, Arguments);
}

public sealed class TextCatalog : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// All three catalogs are loaded once, when the type is first used.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Dictionary<string, string>> Catalogs = new[] { "en", "hr", "de" }.ToDictionary(code => code, code =>
    {
        using var stream = typeof(TextCatalog).Assembly.GetManifestResourceStream($"WebPStudio.Core.Localization.{code}.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    });
    public static TextCatalog Instance { get; } = new();
    public string Code { get; private set; } = "en";
    public CultureInfo Culture => CultureInfo.GetCultureInfo(Code switch { "hr" => "hr-HR", "de" => "de-DE", _ => "en-US" });
    /// <summary>
    /// A key missing from the current catalog falls back to English; a key missing there too throws
    /// KeyNotFoundException.
    /// </summary>
    public string this[string key] => Catalogs[Code].TryGetValue(key, out var value) ? value : Catalogs["en"][key];
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public event EventHandler? LanguageChanged;

    public static bool IsSupported(string code) => code is "en" or "hr" or "de";

    public void SetLanguage(string code)
    {
        if (!IsSupported(code))
        {
            throw new ArgumentException("Unsupported language.", nameof(code));
        }
        // Cultures are set even when the code is unchanged, but the events below fire only on a
        // real change.
        bool changed = Code != code;
        Code = code;
        CultureInfo culture = Culture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        if (!changed)
        {
            return;
        }

        // "Item[]" tells bindings that every indexer value may have changed.
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    public static string Get(string key, params object[] arguments) => string.Format(Instance.Culture, Instance[key], arguments);
    public static LocalizedMessage Message(string key, params object[] arguments) => new(key, arguments);
    public static T Error<T>(T exception, string key) where T : Exception
    {
        exception.Data["WebPStudio.MessageKey"] = key;
        return exception;
    }
    public static ArgumentException Argument(string key) => Error(new ArgumentException(Get(key)), key);
    public static InvalidDataException InvalidData(string key) => Error(new InvalidDataException(Get(key)), key);
    public static IOException IO(string key) => Error(new IOException(Get(key)), key);
    public static string ForException(Exception exception)
    {
        // A tagged key is used only if the English catalog knows it. Otherwise the exception type
        // decides, and FileNotFound and DirectoryNotFound are matched before IOException because
        // they derive from it.
        if (exception.Data["WebPStudio.MessageKey"] is string key && Catalogs["en"].ContainsKey(key))
        {
            return Get(key);
        }

        return Get(exception switch
        {
            UnauthorizedAccessException => "Error.Access",
            FileNotFoundException => "Error.MissingFile",
            DirectoryNotFoundException => "Error.MissingFolder",
            ImageMagick.MagickException => "Error.Image",
            ArgumentException or NotSupportedException => "Error.Path",
            IOException => "Error.IO",
            _ => "Error.Unexpected"
        });
    }
}
