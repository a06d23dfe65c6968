using JalleDex.Ck3;
using JalleDex.Core.Ck3;

namespace JalleDex.Orchestration;

/// <summary>
/// A realm's arms as CK3 shows them in the running game, drawn as a Bannerlord banner code: the read design
/// is put in CK3's own coat-of-arms form, its colours as RGB literals, and translated as a title's arms are.
/// </summary>
public static class LiveRealmBanner
{
    public static bool TryTranslate(string titleKey, LiveCoatOfArms coat, BannerlordBannerCatalog bannerlord,
        Ck3HeraldryPackCatalog? heraldry, out string code, out string problem, out string? requiredHeraldry,
        Ck3CoatOfArmsCatalog? ck3 = null)
    {
        static string? Color(LiveColor? color) =>
            color is { } c ? Ck3CoatOfArmsColorLiteral.Encode("rgb", [c.R, c.G, c.B]) : null;
        static Ck3CoatOfArmsColors Colors(LiveCoatOfArmsColors colors) =>
            new(Color(colors.Color1), Color(colors.Color2), Color(colors.Color3));

        var emblems = coat.Emblems.Select(emblem => new Ck3CoatOfArmsEmblem(emblem.Texture, Colors(emblem.Colors),
            emblem.Instances.Select(at => new Ck3CoatOfArmsInstance(at.X, at.Y, at.ScaleX, at.ScaleY, at.Rotation)).ToList())).ToList();
        var stated = Colors(coat.Colors);
        var definition = coat.HasImplicitField
            ? new Ck3CoatOfArmsDefinition(titleKey, Ck3ImplicitField.Pattern, Ck3ImplicitField.Colors(stated, emblems), emblems)
            : new Ck3CoatOfArmsDefinition(titleKey, coat.Pattern, stated, emblems);
        var shown = new Ck3ResolvedCoatOfArms(titleKey, titleKey, Ck3CoatOfArmsSelectionKind.CurrentSelection,
            "the arms the running game shows", definition, definition.Flatten());
        return Ck3RealmBannerTranslator.TryTranslate(shown, ck3 ?? Ck3CoatOfArmsCatalog.Empty, bannerlord, heraldry,
            out code, out problem, out _, out requiredHeraldry);
    }
}
