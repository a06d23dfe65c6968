using JalleDex.Core;

namespace JalleDex.Ck3;

/// <summary>
/// Kinds of heraldry asset.
/// </summary>
public enum Ck3HeraldryAssetKind
{
    /// <summary>A pattern.</summary>
    Pattern,
    /// <summary>A colored emblem.</summary>
    ColoredEmblem,
}

/// <summary>Defines a mask channel extraction rule.</summary>
public enum Ck3HeraldryMaskChannel
{
    /// <summary>Takes the green channel of the pattern texture to use as a color 2 mask.</summary>
    PatternGreenChannelColor2,
    /// <summary>Takes the blue channel of the pattern texture to use as a color 3 mask.</summary>
    PatternBlueChannelColor3,
    /// <summary>Uses both full color channels from the colored emblem.</summary>
    ColoredEmblemColor1And2,
    /// <summary>Uses the red channel of the colored emblem as a color 3 mask.</summary>
    ColoredEmblemRedChannelColor3,
}

/// <summary>Defines the specific stage of heraldry rendering.</summary>
public enum Ck3HeraldryStage
{
    /// <summary>Atlas stage.</summary>
    Atlas,
    /// <summary>Package stage.</summary>
    Package,
    /// <summary>Translation stage.</summary>
    Translation,
    /// <summary>Checking stage.</summary>
    Checking,
    /// <summary>Connecting stage.</summary>
    Connecting,
    /// <summary>Live arms stage.</summary>
    LiveArms,
    /// <summary>Live translation stage.</summary>
    LiveTranslation,
    ListingRealmTitles = Connecting,
    ReadingRealmArms = LiveArms,
    TranslatingRealmArms = LiveTranslation,
    RenderingAtlases = Atlas,
    CompilingPackage = Package,
    TranslatingTitles = Translation,
    Verifying = Checking,
    ConnectingToCk3 = Connecting,
    ReadingGame = Connecting,
    ReadingArms = LiveArms,
    TranslatingLiveTitles = LiveTranslation,
}

/// <summary>
/// Kinds of coat of arms layer.
/// </summary>
public enum Ck3CoatOfArmsLayerKind
{
    /// <summary>A background layer.</summary>
    Background,
    /// <summary>A colored emblem layer.</summary>
    ColoredEmblem,
}

/// <summary>Defines how a coat of arms is selected.</summary>
public enum Ck3CoatOfArmsSelectionKind
{
    /// <summary>Static selection.</summary>
    Static,
    /// <summary>Dynamic selection.</summary>
    DynamicRule,
    /// <summary>Startup override selection.</summary>
    StartupOverride,
    /// <summary>Selection of an explicit definition.</summary>
    ExplicitDefinition,
    CurrentSelection = ExplicitDefinition,
}
