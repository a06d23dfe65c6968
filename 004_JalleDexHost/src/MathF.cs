// What .NET Core has and net48 lacks, for the book's painters: float maths.
namespace JalleDex.Host;

internal static class MathF
{
    internal static float Abs(float x) => Math.Abs(x);
    internal static float Floor(float x) => (float)Math.Floor(x);
    internal static float Round(float x) => (float)Math.Round(x);
    internal static float Min(float a, float b) => Math.Min(a, b);
    internal static float Max(float a, float b) => Math.Max(a, b);
}
