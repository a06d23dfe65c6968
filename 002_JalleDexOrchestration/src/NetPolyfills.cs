// Members of newer .NET that net48 and the Polyfill package lack, as this assembly uses them.
namespace System.Runtime.CompilerServices
{
    /// <summary>What the compiler calls for an array range (<c>array[a..b]</c>); it stands over the framework's own in this assembly.</summary>
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }

        // The framework's own class, which this one hides by name: its identity hash and string data offset.
        private static readonly Type Framework = typeof(object).Assembly.GetType("System.Runtime.CompilerServices.RuntimeHelpers")!;

        private static readonly Func<object, int> IdentityHash = (Func<object, int>)Delegate.CreateDelegate(typeof(Func<object, int>),
            Framework.GetMethod("GetHashCode", [typeof(object)])!);

        public static int OffsetToStringData { get; } = (int)Framework.GetProperty("OffsetToStringData")!.GetValue(null)!;

        public static int GetHashCode(object? value) => value is null ? 0 : IdentityHash(value);
    }
}

namespace System.Collections.Generic
{
    /// <summary>Compares by reference, as .NET 5's ReferenceEqualityComparer.</summary>
    internal sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
    {
        public static ReferenceEqualityComparer Instance { get; } = new();

        public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);

        public int GetHashCode(object? value) => Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value);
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
