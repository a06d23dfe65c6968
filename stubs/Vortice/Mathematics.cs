// Stand-in for the few Vortice.Mathematics, Vortice, DXGI and DCommon types that BookTurnGpu uses;
// Direct2D is a Windows renderer and the real package needs .NET 8.
namespace Vortice
{
    public struct RawRectF
    {
        public float Left, Top, Right, Bottom;
        public RawRectF(float left, float top, float right, float bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
    }

    public struct RawRect
    {
        public int Left, Top, Right, Bottom;
        public RawRect(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
    }

    public struct Result
    {
        public int Code;
        public bool Success => Code >= 0;
    }
}

namespace Vortice.Mathematics
{
    public struct Color4
    {
        public float R, G, B, A;
        public Color4(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
    }

    public struct SizeI
    {
        public int Width, Height;
        public SizeI(int width, int height) { Width = width; Height = height; }
    }
}

namespace Vortice.DXGI
{
    public enum Format { B8G8R8A8_UNorm = 87 }
}

namespace Vortice.DCommon
{
    public enum AlphaMode { Unknown, Premultiplied, Straight, Ignore }

    public struct PixelFormat
    {
        public DXGI.Format Format;
        public AlphaMode AlphaMode;
        public PixelFormat(DXGI.Format format, AlphaMode alphaMode) { Format = format; AlphaMode = alphaMode; }
    }
}

// SharpGen.Runtime, which Vortice is built on: only the exception the window catches.
namespace SharpGen.Runtime
{
    public class SharpGenException : System.Exception { }
}
