using JalleDex.Ck3;
using JalleDex.Core.Contract;
using JalleDex.Core.Localization;

namespace JalleDex.Orchestration;

/// <summary>
/// The words a staged fight is told in: the request's heading and language (Bannerlord's own where it
/// names one of ours), and the chronicle's language.
/// </summary>
public static class StagedLanguage
{
    public static (BattleRequest Request, BattleStory Story) Apply(BattleRequest request, BattleStory story,
        Ck3CurrentDateReading date, string? language, RequestWar? war, string? bannerlordLanguage)
    {
        string chosen = JalleDexLanguages.Resolve(language);
        string title = story.Ck3BattleName ?? story.Named ?? story.Title;
        var fought = JalleDexLanguages.FromBannerlord(bannerlordLanguage);
        var heading = new RequestHeading(title, date.InLanguage(chosen), war, story.Place, story.Book, story.Country,
            Languages: fought is null || fought == chosen ? null : new[] { new RequestHeadingWords(fought, title, date.InLanguage(fought)) });
        var told = request with { Language = chosen, FallbackLanguage = chosen, Heading = heading };
        return (told.InBannerlordsLanguage(bannerlordLanguage!), story with { Language = chosen });
    }
}
