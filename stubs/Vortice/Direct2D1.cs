// Stand-in for the Vortice.Direct2D1 members BookTurnGpu uses. There is no Direct2D here:
// creating the factory throws, so no other member is ever reached and the book paints in software.
using System;
using System.Numerics;
using Vortice.Mathematics;

namespace Vortice.Direct2D1
{
    public static class D2D1
    {
        public static T D2D1CreateFactory<T>(FactoryType factoryType) where T : ID2D1Factory =>
            throw new DllNotFoundException("d2d1.dll: Direct2D is not available here.");
    }

    public enum FactoryType { SingleThreaded, MultiThreaded }
    public enum FeatureLevel { Default }
    public enum RenderTargetType { Default, Software, Hardware }
    public enum RenderTargetUsage { None }
    public enum AntialiasMode { PerPrimitive, Aliased }
    public enum BitmapInterpolationMode { NearestNeighbor, Linear }
    public enum OpacityMaskContent { Graphics, TextNatural, TextGdiCompatible }
    public enum FigureBegin { Filled, Hollow }
    public enum FigureEnd { Open, Closed }

    public struct RenderTargetProperties
    {
        public RenderTargetType Type;
        public DCommon.PixelFormat PixelFormat;
        public float DpiX, DpiY;
        public RenderTargetUsage Usage;
        public FeatureLevel MinLevel;
    }

    public struct BitmapProperties
    {
        public DCommon.PixelFormat PixelFormat;
        public float DpiX, DpiY;
        public BitmapProperties(DCommon.PixelFormat pixelFormat, float dpiX, float dpiY) { PixelFormat = pixelFormat; DpiX = dpiX; DpiY = dpiY; }
    }

    public struct GradientStop
    {
        public float Position;
        public Color4 Color;
        public GradientStop(float position, Color4 color) { Position = position; Color = color; }
    }

    public struct LinearGradientBrushProperties
    {
        public Vector2 StartPoint, EndPoint;
    }

    public struct LayerParameters
    {
        public RawRectF ContentBounds;
        public ID2D1Geometry GeometricMask;
        public AntialiasMode MaskAntialiasMode;
        public Matrix3x2 MaskTransform;
        public float Opacity;
    }

    public abstract class ComObject : IDisposable
    {
        protected static Exception Missing() => new DllNotFoundException("d2d1.dll: Direct2D is not available here.");
        public void Dispose() { }
    }

    public class ID2D1Factory : ComObject
    {
        public ID2D1DCRenderTarget CreateDCRenderTarget(RenderTargetProperties properties) => throw Missing();
        public ID2D1PathGeometry CreatePathGeometry() => throw Missing();
    }

    public class ID2D1Brush : ComObject
    {
        public float Opacity { get; set; }
    }

    public class ID2D1SolidColorBrush : ID2D1Brush { }

    public class ID2D1LinearGradientBrush : ID2D1Brush
    {
        public Vector2 StartPoint { get; set; }
        public Vector2 EndPoint { get; set; }
    }

    public class ID2D1GradientStopCollection : ComObject { }
    public class ID2D1Layer : ComObject { }
    public class ID2D1Geometry : ComObject { }

    public class ID2D1PathGeometry : ID2D1Geometry
    {
        public ID2D1GeometrySink Open() => throw Missing();
    }

    public class ID2D1GeometrySink : ComObject
    {
        public void BeginFigure(Vector2 startPoint, FigureBegin figureBegin) => throw Missing();
        public void AddLines(Vector2[] points) => throw Missing();
        public void EndFigure(FigureEnd figureEnd) => throw Missing();
        public void Close() => throw Missing();
    }

    public class ID2D1Bitmap : ComObject
    {
        public SizeI PixelSize => throw Missing();
    }

    public class ID2D1DCRenderTarget : ComObject
    {
        public Matrix3x2 Transform { get; set; }
        public AntialiasMode AntialiasMode { get; set; }
        public void BindDC(IntPtr hDC, RawRect subRect) => throw Missing();
        public ID2D1SolidColorBrush CreateSolidColorBrush(Color4 color) => throw Missing();
        public ID2D1GradientStopCollection CreateGradientStopCollection(GradientStop[] stops) => throw Missing();
        public ID2D1LinearGradientBrush CreateLinearGradientBrush(LinearGradientBrushProperties properties,
            ID2D1GradientStopCollection stops) => throw Missing();
        public ID2D1Bitmap CreateBitmap(SizeI size, IntPtr source, uint pitch, BitmapProperties properties) => throw Missing();
        public void BeginDraw() => throw Missing();
        public Result EndDraw() => throw Missing();
        public void DrawBitmap(ID2D1Bitmap bitmap, float opacity = 1f,
            BitmapInterpolationMode interpolationMode = BitmapInterpolationMode.Linear) => throw Missing();
        public void DrawBitmap(ID2D1Bitmap bitmap, RawRectF destinationRectangle, float opacity = 1f,
            BitmapInterpolationMode interpolationMode = BitmapInterpolationMode.Linear) => throw Missing();
        public void DrawBitmap(ID2D1Bitmap bitmap, RawRectF destinationRectangle, float opacity,
            BitmapInterpolationMode interpolationMode, RawRectF sourceRectangle) => throw Missing();
        public void PushLayer(LayerParameters parameters, ID2D1Layer layer) => throw Missing();
        public void PopLayer() => throw Missing();
        public void FillGeometry(ID2D1Geometry geometry, ID2D1Brush brush) => throw Missing();
        public void FillRectangle(RawRectF rectangle, ID2D1Brush brush) => throw Missing();
        public void FillOpacityMask(ID2D1Bitmap mask, ID2D1Brush brush, OpacityMaskContent content,
            RawRectF destinationRectangle) => throw Missing();
        public void DrawLine(Vector2 point0, Vector2 point1, ID2D1Brush brush, float strokeWidth) => throw Missing();
    }
}
