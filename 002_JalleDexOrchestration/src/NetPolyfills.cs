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
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;

    /// <summary>Span and link members of newer .NET, over what net48 has.</summary>
    internal static class SpanPolyfill
    {
        public static void AppendData(this IncrementalHash hash, ReadOnlySpan<byte> data) => hash.AppendData(data.ToArray());

        public static void Write(this BinaryWriter writer, ReadOnlySpan<byte> data) => writer.Write(data.ToArray());

        public static bool TryWriteBytes(this Guid guid, Span<byte> destination)
        {
            if (destination.Length < 16) return false;
            guid.ToByteArray().CopyTo(destination);
            return true;
        }

        /// <summary>The file a link leads to (Windows' final path of it); null where the file is no link.</summary>
        public static FileSystemInfo? ResolveLinkTarget(this FileInfo file, bool returnFinalTarget)
        {
            if (!file.Exists || (file.Attributes & FileAttributes.ReparsePoint) == 0 || Environment.OSVersion.Platform != PlatformID.Win32NT)
                return null;
            using var handle = CreateFile(file.FullName, 0, FileShare.ReadWrite | FileShare.Delete, IntPtr.Zero, FileMode.Open, 0x02000000, IntPtr.Zero);
            if (handle.IsInvalid) return null;
            var path = new System.Text.StringBuilder(1024);
            uint length = GetFinalPathNameByHandle(handle, path, (uint)path.Capacity, 0);
            if (length == 0 || length >= path.Capacity) return null;
            string final = path.ToString();
            return new FileInfo(final.StartsWith(@"\\?\UNC\", StringComparison.Ordinal) ? @"\\" + final.Substring(8)
                : final.StartsWith(@"\\?\", StringComparison.Ordinal) ? final.Substring(4) : final);
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateFileW")]
        private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string name, uint access, FileShare share,
            IntPtr security, FileMode mode, uint flags, IntPtr template);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetFinalPathNameByHandleW")]
        private static extern uint GetFinalPathNameByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle file, System.Text.StringBuilder path, uint length, uint flags);
    }

    internal static class DoublePolyfill
    {
        extension(double)
        {
            /// <summary>Neither infinite nor NaN.</summary>
            public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
