using System.Collections.Generic;

namespace JalleDex.Orchestration.RbmCulturePacks;

/// <summary>
/// RBM culture packs 동기화 상태.
/// State, RBM version, covers 목록, changed 목록을 보관.
/// </summary>
public sealed record RbmCulturePacksStatus(
    RbmCulturePacksState State,
    string RbmVersion,
    IReadOnlyList<string> Covers,
    IReadOnlyList<string> Changed);
