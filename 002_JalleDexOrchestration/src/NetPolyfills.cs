// Members of newer .NET that net48 and the Polyfill package lack, as this assembly uses them.
namespace System.Collections.Generic
{
    /// <summary>Compares by reference, as .NET 5's ReferenceEqualityComparer.</summary>
    internal sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
    {
        public static ReferenceEqualityComparer Instance { get; } = new();

        public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);

        public int GetHashCode(object? value) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value);
    }
}

namespace JalleDex.Orchestration
{
    internal static class DoublePolyfill
    {
        extension(double)
        {
            /// <summary>Neither infinite nor NaN.</summary>
            public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
