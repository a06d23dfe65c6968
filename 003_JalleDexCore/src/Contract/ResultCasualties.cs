using System.Collections.Generic;

namespace JalleDex.Core.Contract;

/// <summary>Named-character casualty block of one side: fatal attributions and hero casualty events, both optional</summary>
public sealed record ResultCasualties( IReadOnlyList<FatalAttribution> Fatal = null, IReadOnlyList<HeroCasualtyEvent> Events = null ) {}
