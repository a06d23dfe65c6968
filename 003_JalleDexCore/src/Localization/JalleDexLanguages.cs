using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Localization;

/// A language a consumer presents itself in, with the localised name it appears under.
public sealed record LanguageInfo(string Id, string NativeName, string BannerlordId);

/// The languages the savegame browser reads in, plus an automatic choice; English is the
/// catalogue fallback.
public static class JalleDexLanguages
{
    /// <summary>
    /// This is both the catalogue fallback and the language DomainText leaves untranslated.
    /// </summary>
    public const string Default = "english";
    /// <summary>
    /// Never an Id in All, so it stands for any preference that names no supported language,
    /// including null and blank.
    /// </summary>
    public const string Automatic = "auto";

    /// Every supported language, in the order a picker lists them.
    public static IReadOnlyList<LanguageInfo> All { get; } = Array.AsReadOnly(new[]
    {
        new LanguageInfo(Default, "English", "English"),
        new LanguageInfo("french", "Français", "Français"),
        new LanguageInfo("german", "Deutsch", "Deutsch"),
        new LanguageInfo("spanish", "Español", "Español (LA)"),
        new LanguageInfo("russian", "Русский", "Русский"),
        new LanguageInfo("polish", "Polski", "Polski"),
        new LanguageInfo("japanese", "日本語", "日本語"),
        new LanguageInfo("korean", "한국어", "한국어"),
        new LanguageInfo("simp_chinese", "简体中文", "简体中文")
    });

    public static bool IsSupported(string? language) =>
        All.Any(known => string.Equals(known.Id, language?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// The catalogue a host language names, or null when it has none.
    public static string? FromBannerlord(string? bannerlordLanguage) =>
        All.FirstOrDefault(known => string.Equals(known.BannerlordId, bannerlordLanguage?.Trim(), StringComparison.Ordinal))?.Id;

    /// The catalogue a consumer reads in while its host speaks `bannerlordLanguage`. With the
    /// host's catalogue absent, the consumer's own selection stands.
    public static string ForBannerlord(string? bannerlordLanguage, string? jalleDexLanguage) =>
        FromBannerlord(bannerlordLanguage) ?? Resolve(jalleDexLanguage, null);

    /// <summary>
    /// Trims and ignores case, and returns the canonical id: " GERMAN " gives "german".
    /// </summary>
    public static string Normalize(string? preference) =>
        All.FirstOrDefault(language => string.Equals(language.Id, preference?.Trim(), StringComparison.OrdinalIgnoreCase))?.Id ?? Automatic;

    /// The language a reader should actually see: its own choice, else the one its game
    /// uses, else English.
    public static string Resolve(string? preference, string? ck3Language = null)
    {
        string chosen = Normalize(preference);
        if (chosen != Automatic)
        {
            return chosen;
        }

        // Only reached on auto. For example, Resolve("auto", "polish") gives "polish", and
        // Resolve("klingon", null) gives "english".
        string followed = Normalize(ck3Language);
        return followed != Automatic ? followed : Default;
    }
}
