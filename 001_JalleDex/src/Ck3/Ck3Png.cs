using System.IO.Compression;
using System.Text;

namespace JalleDex.Ck3;

/// <summary>A non-interlaced PNG read row by row, each row unfiltered, so a map image never sits whole in memory.</summary>
public sealed class Ck3Png : IDisposable
{
    readonly Stream _file;
    readonly DeflateStream _pixels;
    byte[] _previous, _row;

    Ck3Png(Stream file, int width, int height, int bitDepth, int colourType, Stream idat)
    {
        _file = file;
        Width = width;
        Height = height;
        ColourType = colourType;
        int channels = colourType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => throw new InvalidDataException($"PNG colour type {colourType}") };
        BytesPerPixel = Math.Max(1, channels * bitDepth / 8);
        RowBytes = (width * channels * bitDepth + 7) / 8;
        _previous = new byte[RowBytes];
        _row = new byte[RowBytes];
        _pixels = new DeflateStream(idat, CompressionMode.Decompress);
    }

    public int Width { get; }
    public int Height { get; }
    /// <summary>0 grey, 2 RGB, 3 palette, 4 grey with alpha, 6 RGBA.</summary>
    public int ColourType { get; }
    public int BytesPerPixel { get; }
    public int RowBytes { get; }
    public bool IsTruecolour => ColourType is 2 or 6;

    public static Ck3Png Open(string path)
    {
        var file = File.OpenRead(path);
        try
        {
            var reader = new BinaryReader(file);
            if (!reader.ReadBytes(8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
                throw new InvalidDataException(path + " is not a PNG");
            int width = 0, height = 0, depth = 0, colour = 0;
            var idat = new MemoryStream();
            while (true)
            {
                int length = BigEndian(reader.ReadBytes(4));
                string type = Encoding.ASCII.GetString(reader.ReadBytes(4));
                byte[] data = reader.ReadBytes(length);
                reader.ReadBytes(4);
                if (type == "IHDR")
                {
                    width = BigEndian(data);
                    height = BigEndian(data.Skip(4).ToArray());
                    depth = data[8];
                    colour = data[9];
                    if (data[12] != 0) throw new InvalidDataException(path + " is interlaced");
                }
                else if (type == "IDAT") idat.Write(data, 0, data.Length);
                else if (type == "IEND") break;
            }
            // The zlib header's two bytes come before the deflate data.
            idat.Position = 2;
            return new Ck3Png(file, width, height, depth, colour, idat);
        }
        catch
        {
            file.Dispose();
            throw;
        }
    }

    /// <summary>The next row's bytes, unfiltered; null past the last row.</summary>
    public byte[]? NextRow()
    {
        int filter = _pixels.ReadByte();
        if (filter < 0) return null;
        (_previous, _row) = (_row, _previous);
        for (int read = 0; read < RowBytes;)
        {
            int n = _pixels.Read(_row, read, RowBytes - read);
            if (n <= 0) return null;
            read += n;
        }
        int bpp = BytesPerPixel;
        for (int i = 0; i < RowBytes; i++)
        {
            int left = i >= bpp ? _row[i - bpp] : 0, up = _previous[i], corner = i >= bpp ? _previous[i - bpp] : 0;
            _row[i] = (byte)(_row[i] + filter switch
            {
                1 => left,
                2 => up,
                3 => (left + up) / 2,
                4 => Paeth(left, up, corner),
                _ => 0,
            });
        }
        return (byte[])_row.Clone();
    }

    static int Paeth(int a, int b, int c)
    {
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    static int BigEndian(byte[] b) => b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3];

    public void Dispose()
    {
        _pixels.Dispose();
        _file.Dispose();
    }
}
