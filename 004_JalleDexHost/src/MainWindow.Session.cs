/*
 * Declares a record that pairs a custom flag with display text for one choice.
 */
using JalleDex.Ck3;

namespace JalleDex.Host;

internal sealed partial class MainWindow
{
    private sealed record CulturePackChoice(bool Custom, string DisplayName);
}
