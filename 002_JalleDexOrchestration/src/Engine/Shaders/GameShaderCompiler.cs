/*
 * Wraps the Direct3D shader compiler DLL found in the game folder so that shader variants can be
 * preprocessed or compiled with a macro set chosen per key. The constructor checks that both the
 * DLL and the shader source folder exist, then loads the DLL and binds D3DCompileFromFile and
 * D3DPreprocess as delegates. Preprocess and Compile each build a temporary null-terminated macro
 * array with Defines and call the native function. Each then copies every returned blob into a
 * managed array with Take, which also releases the blob.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace JalleDex.Orchestration.Engine.Shaders;

public sealed class GameShaderCompiler : IDisposable
{
    /// <summary>
    /// Passed unchanged as the first flag word to D3DCompileFromFile; the second flag word is
    /// always 0.
    /// </summary>
    public const uint Flags = (1 << 15) | (1 << 18);

    /// <summary>
    /// The Direct3D compiler reads an include pointer with the value 1 as a request for its own
    /// built-in file include handler, so #include directives in the sources are resolved by the
    /// compiler itself.
    /// </summary>
    private static readonly IntPtr StandardInclude = new(1);

    private readonly nint _library;
    private readonly CompileFromFile _compile;
    private readonly PreprocessText _preprocess;
    private readonly string _sources;
    /// <summary>
    /// Raw source bytes keyed by full path and looked up case-insensitively; entries are never
    /// removed, so Preprocess does not see a file changed on disk after its first read.
    /// </summary>
    private readonly Dictionary<string, byte[]> _sourceText = new(StringComparer.OrdinalIgnoreCase);

    public GameShaderCompiler(string bannerlord)
    {
        var fxc = Path.Combine(bannerlord, "bin", "Win64_Shipping_Client", "d3dcompiler_47.dll");
        _sources = Path.Combine(bannerlord, "Shaders", "Sources");

        if (!File.Exists(fxc))
        {
            throw new FileNotFoundException("Bannerlord's shader compiler is not in its bin folder", fxc);
        }

        if (!Directory.Exists(_sources))
        {
            throw new DirectoryNotFoundException("Bannerlord's shader sources are not at " + _sources);
        }

        // The DLL is loaded only after both checks pass, so a missing file or folder fails with a
        // clear exception; GetExport throws if either entry point is absent.
        _library = NativeLibrary.Load(fxc);
        _compile = Marshal.GetDelegateForFunctionPointer<CompileFromFile>(NativeLibrary.GetExport(_library, "D3DCompileFromFile"));
        _preprocess = Marshal.GetDelegateForFunctionPointer<PreprocessText>(NativeLibrary.GetExport(_library, "D3DPreprocess"));
    }

    /// <summary>
    /// A variant name maps directly to a file, so variant x becomes Shaders/Sources/x.rs under the
    /// game folder.
    /// </summary>
    public string SourceOf(string variant) => Path.Combine(_sources, variant + ".rs");

    public byte[] Preprocess(ShaderKey key)
    {
        var path = SourceOf(key.Variant);
        byte[]? text;
        // The lock covers both the lookup and the insert, so concurrent callers cannot race on the
        // dictionary; a failed read propagates and caches nothing.
        lock (_sourceText)
        {
            if (!_sourceText.TryGetValue(path, out text))
            {
                text = File.ReadAllBytes(path);
                _sourceText[path] = text;
            }
        }

        using var macros = new Defines(ShaderMacros.For(key));
        // D3DPreprocess receives a raw pointer, so the array is pinned to keep the GC from moving
        // it during the call; Free in finally unpins it even when preprocessing throws.
        var source = GCHandle.Alloc(text, GCHandleType.Pinned);
        try
        {
            var result = _preprocess(source.AddrOfPinnedObject(), (nuint)text.Length, path, macros.Pointer, StandardInclude, out var code, out var messages);
            // Both blobs are taken before the result is checked, so each one is released on
            // failure too; on success the message text is discarded.
            var outputMessage = Take(messages);
            var preprocessed = Take(code);
            if (result < 0 || preprocessed == null)
            {
                throw new InvalidOperationException(key.Variant + " could not be preprocessed: " + Message(outputMessage));
            }

            return preprocessed;
        }
        finally
        {
            source.Free();
        }
    }

    public byte[] Compile(ShaderKey key)
    {
        using var macros = new Defines(ShaderMacros.For(key));
        // The native call reads the file itself from its path, so the source cache is not used
        // here; the entry point and profile come from per-stage tables indexed by the stage's
        // integer value.
        var result = _compile(SourceOf(key.Variant), macros.Pointer, StandardInclude, ShaderNames.StageEntry[(int)key.Stage], ShaderNames.StageProfile[(int)key.Stage], Flags, 0, out var code, out var messages);
        var message = Take(messages);
        var native = Take(code);
        if (result < 0 || native == null)
        {
            throw new InvalidOperationException(key.Variant + " could not be compiled: " + Message(message));
        }

        return native;
    }

    private static string Message(byte[]? message)
    {
        // Compiler text may end in a null terminator, so nulls and surrounding whitespace are
        // trimmed before the text goes into the exception message.
        return message == null ? "no message" : Encoding.UTF8.GetString(message).Trim('\0', ' ', '\r', '\n');
    }

    /// <summary>
    /// Copies an ID3DBlob into managed memory and releases it, returning null for a null pointer;
    /// the blob's methods are reached through its COM vtable, where slot 2 is IUnknown Release and
    /// slots 3 and 4 are GetBufferPointer and GetBufferSize.
    /// </summary>
    private static byte[]? Take(IntPtr blob)
    {
        if (blob == IntPtr.Zero)
        {
            return null;
        }

        // The first pointer-sized field of a COM object is its vtable pointer.
        var obj = Marshal.ReadIntPtr(blob);
        try
        {
            var pointer = Marshal.ReadIntPtr(obj, 3 * IntPtr.Size);
            var size = Marshal.ReadIntPtr(obj, 4 * IntPtr.Size);
            var pointerCall = Marshal.GetDelegateForFunctionPointer<BlobPointer>(pointer);
            var sizeCall = Marshal.GetDelegateForFunctionPointer<BlobSize>(size);
            var data = pointerCall(blob);
            var length = (long)sizeCall(blob);
            var result = new byte[length];
            // checked throws OverflowException for a blob longer than int.MaxValue bytes; the
            // finally block still releases the blob.
            Marshal.Copy(data, result, 0, checked((int)length));
            return result;
        }
        finally
        {
            var releasePointer = Marshal.ReadIntPtr(obj, 2 * IntPtr.Size);
            var releaseCall = Marshal.GetDelegateForFunctionPointer<BlobRelease>(releasePointer);
            releaseCall(blob);
        }
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Owns an unmanaged D3D_SHADER_MACRO array, made of pairs of ANSI name and definition pointers
    /// that end with a null pair, along with every string it points to; Dispose frees all of them
    /// together.
    /// </summary>
    private sealed class Defines : IDisposable
    {
        private readonly List<IntPtr> _strings = new();

        public Defines(IReadOnlyList<(string Name, string Definition)> defines)
        {
            // One extra pair is reserved for the terminator; for example, 2 defines in a 64-bit
            // process need 3 pairs of two 8-byte pointers, which is 48 bytes.
            Pointer = Marshal.AllocHGlobal(IntPtr.Size * 2 * (defines.Count + 1));
            for (var i = 0; i < defines.Count; i++)
            {
                var name = Marshal.StringToHGlobalAnsi(defines[i].Name);
                var definition = Marshal.StringToHGlobalAnsi(defines[i].Definition);
                _strings.Add(name);
                _strings.Add(definition);
                Marshal.WriteIntPtr(Pointer, IntPtr.Size * 2 * i, name);
                Marshal.WriteIntPtr(Pointer, IntPtr.Size * (2 * i + 1), definition);
            }

            // The native side stops at the first pair whose name is null, so this terminator must
            // be written even when there are no defines.
            Marshal.WriteIntPtr(Pointer, IntPtr.Size * 2 * defines.Count, IntPtr.Zero);
            Marshal.WriteIntPtr(Pointer, IntPtr.Size * (2 * defines.Count + 1), IntPtr.Zero);
        }

        public IntPtr Pointer { get; }

        public void Dispose()
        {
            foreach (var text in _strings)
            {
                Marshal.FreeHGlobal(text);
            }

            Marshal.FreeHGlobal(Pointer);
        }
    }

    /// <summary>
    /// These signatures mirror the native exports: the file path is marshalled as a wide string,
    /// while the entry, target and name are marshalled as ANSI.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CompileFromFile(
        [MarshalAs(UnmanagedType.LPWStr)] string file,
        IntPtr defines,
        IntPtr include,
        [MarshalAs(UnmanagedType.LPStr)] string entry,
        [MarshalAs(UnmanagedType.LPStr)] string target,
        uint flags1,
        uint flags2,
        out IntPtr code,
        out IntPtr errors);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int PreprocessText(
        IntPtr source,
        nuint size,
        [MarshalAs(UnmanagedType.LPStr)] string name,
        IntPtr defines,
        IntPtr include,
        out IntPtr code,
        out IntPtr errors);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate IntPtr BlobPointer(IntPtr blob);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nuint BlobSize(IntPtr blob);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint BlobRelease(IntPtr blob);
}
