using System.Collections.Generic;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// One way to say an element: which one it is and the value it is chosen by.
    /// </summary>
    public sealed record M2twVariant(
        string Element,
        int Number,
        string Trigger,
        string Value,
        IReadOnlyList<string> Lines);
}
