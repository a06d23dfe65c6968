/*
 * Links one language id and display name to CK3 and Bannerlord ids.
 */
namespace JalleDex.Orchestration;

public sealed record LanguageChoice(
    string Id,
    string DisplayName,
    string Ck3Id,
    string BannerlordId);
