// Members of newer .NET that net48 and the Polyfill package lack, as this assembly uses them.
namespace JalleDex.Ck3;

internal static class NetPolyfills
{
    extension(double)
    {
        /// <summary>Neither infinite nor NaN.</summary>
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(Environment)
    {
        public static long TickCount64 => Environment.TickCount & 0xFFFFFFFFL;
    }

    extension(nint value)
    {
        public static int Size => IntPtr.Size;

        public long ToInt64() => ((IntPtr)value).ToInt64();
    }

    extension(System.Numerics.BitOperations)
    {
        public static int TrailingZeroCount(ulong value)
        {
            if (value == 0) return 64;
            int count = 0;
            while ((value & 1) == 0) { value >>= 1; count++; }
            return count;
        }
    }
}
