/*
 * Checks that switching the program-wide TextCatalog language changes translated texts, number
 * formats and exception messages, and that LanguagePreference saves a chosen code to a file and
 * reads it back. Because the language is shared by the whole process, these tests sit in their own
 * non-parallel collection, and Dispose switches back to English before deleting the temporary
 * folder.
 */
using WebPStudio.App;
using WebPStudio.Core;

namespace WebPStudio.Tests;

[CollectionDefinition(nameof(LanguageTests), DisableParallelization = true)]
public sealed class LanguageCollection;

/// <summary>The language is the whole program's, so these run alone and end in English.</summary>
[Collection(nameof(LanguageTests))]
public sealed class LanguageTests : IDisposable
{
    private readonly TempFolder _folder = new();

    public void Dispose()
    {
        TextCatalog.Instance.SetLanguage("en");
        _folder.Dispose();
    }

    [Theory]
    [InlineData("hr")]
    [InlineData("de")]
    public void EachLanguageGivesItsOwnTextsAndFormats(string code)
    {
        // Starting from English gives a known language to compare against and to switch away from.
        TextCatalog.Instance.SetLanguage("en");
        string english = TextCatalog.Get("ConvertImages", 3);
        var changes = new List<string?>();
        TextCatalog.Instance.PropertyChanged += (_, e) => changes.Add(e.PropertyName);

        TextCatalog.Instance.SetLanguage(code);
        // Setting the same code twice must raise no second event, so the list holds exactly one
        // "Item[]" notification.
        TextCatalog.Instance.SetLanguage(code);

        Assert.Equal(["Item[]"], changes);
        Assert.NotEqual(english, TextCatalog.Get("ConvertImages", 3));
        Assert.Contains("3", TextCatalog.Get("ConvertImages", 3));
        // 1536 bytes is 1.5 × 1024, which both languages write with a decimal comma.
        Assert.Equal("1,5 KB", FileSize.Format(1536));
        Assert.Equal(TextCatalog.Get("Error.TargetSize"), TextCatalog.ForException(TextCatalog.Argument("Error.TargetSize")));
    }

    [Fact]
    public void TheChoiceIsSavedAndLoadedAtTheNextStart()
    {
        string file = Path.Combine(_folder.Path, "settings", "language.txt");

        Assert.Equal("en", new LanguagePreference(file).Load());
        Assert.True(new LanguagePreference(file).Save("de"));
        // An unsupported code is refused and leaves the saved "de" in place.
        Assert.False(new LanguagePreference(file).Save("fr"));

        Assert.Equal("de", new LanguagePreference(file).Load());
        // An unknown code in the file falls back to "en" on load.
        File.WriteAllText(file, "xx");
        Assert.Equal("en", new LanguagePreference(file).Load());
    }
}
