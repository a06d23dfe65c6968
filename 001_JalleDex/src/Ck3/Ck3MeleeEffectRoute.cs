namespace JalleDex.Ck3;

/// <summary>
/// Per-build vtable identities and function addresses for the CK3
/// melee effect tree, together with the build's field layout.  The match
/// arms below are build lookup keys: they select which game build the
/// values belong to.
/// </summary>
public sealed record Ck3MeleeEffectRoute
    (
    long BaseEffectVtable,
    long IfEffectVtable,
    long ContextEffectVtable,
    long ScriptedEffectVtable,
    long TemplateVtable,
    long SelectorVtable,
    long EntryEffectVtable,
    long SelectorExecute,
    long ExecuteBranch,
    long ScriptedExecute,
    long CacheLookup,
    Ck3EffectLayout Layout
    )
{
    public static Ck3MeleeEffectRoute? For(string tables) =>
        tables switch
        {
            "1.20.1" or "1.20.1.1" => new(76808216, 76820288, 76825624,
                76808416, 76853928, 76081344, 76081560, 47669584,
                58164224, 58169728, 58495472, Ck3EffectLayout.Build120),
            "1.20.1.2"
                => new(76808080, 76821072, 76828656, 76808280, 76854952,
                    76081128, 76081344, 47670240, 58164992, 58170496,
                    58496240, Ck3EffectLayout.Build120),
            "1.21.0" => new(84419392, 84432544, 84431432, 84419592,
                84474712, 83589120, 83589336, 53323664, 64507936, 64512960,
                64856912, Ck3EffectLayout.Build121),
            "1.19.0.6" => new(72151088, 72162840, 72165304, 72151288,
                72207672, 71795376, 71795592, 49317968, 54004224, 54009264,
                54534688, Ck3EffectLayout.Build119),
            "1.21.1.1" => new(84772744, 84784960, 84773584, 84772544,
                84826680, 83939432, 83939648, 53620192, 64823728, 64828752,
                65172704, Ck3EffectLayout.Build121),
            _ => null,
        };
}
