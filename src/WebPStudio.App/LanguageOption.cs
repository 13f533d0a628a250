/*
 * Pairs a language code with its native name and short label.
 */
namespace WebPStudio.App;

public sealed record LanguageOption(string Code, string NativeName, string Abbreviation);
