using System.Text.Json;
using JalleDex.Core.Contract;

namespace JalleDex.Orchestration;

/// What saving the logs produced: how many were saved, which weren't found,
/// and which couldn't be read.
public sealed record SavedLogs(int Saved, IReadOnlyList<string> NotFound, IReadOnlyList<string> Unreadable);
