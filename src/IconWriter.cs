/*
 * Turns a PNG file into a single-image ICO file by writing a minimal icon header and then the
 * unchanged PNG bytes. The pixel size is read by decoding the PNG, and the PNG is embedded as it
 * is.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace HexaguardPro.Setup;

public static class IconWriter
{
    public static void WritePngAsIcon(string pngPath, string iconPath)
    {
        var pngBytes = File.ReadAllBytes(pngPath);
        var (width, height) = ReadPngSize(pngPath);

        using var stream = File.Create(iconPath);
        using var writer = new BinaryWriter(stream);

        // Six-byte ICO header: reserved zero, type 1 for icon, one image.
        writer.Write((ushort)0);
        writer.Write((ushort)1);
        writer.Write((ushort)1);
        writer.Write(ToIconSizeByte(width));
        writer.Write(ToIconSizeByte(height));
        writer.Write((byte)0);
        writer.Write((byte)0);
        writer.Write((ushort)1);
        writer.Write((ushort)32);
        // Image data length, then offset 22, which is the 6-byte header plus the single 16-byte
        // directory entry.
        writer.Write((uint)pngBytes.Length);
        writer.Write(22u);
        writer.Write(pngBytes);
    }

    private static (int Width, int Height) ReadPngSize(string pngPath)
    {
        using var fileStream = File.OpenRead(pngPath);
        var decoder = BitmapDecoder.Create(
            fileStream,
            BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad);
        var frame = decoder.Frames[0];
        return (frame.PixelWidth, frame.PixelHeight);
    }

    private static byte ToIconSizeByte(int size)
    {
        // ICO stores sizes in one byte, so 256 and above become 0 and 0 is raised to 1.
        return size >= 256 ? (byte)0 : (byte)Math.Max(1, size);
    }
}
