// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
namespace LibreMetaverse.Imaging;

/// <summary>A decoded image as separate 8-bit channels, each Width × Height, row by row; a channel it lacks is null.</summary>
public class ManagedImage
{
    [Flags]
    public enum ImageChannels { Gray = 1, Color = 2, Alpha = 4, Bump = 8 }

    public int Width;
    public int Height;
    public ImageChannels Channels;
    public byte[]? Red;
    public byte[]? Green;
    public byte[]? Blue;
    public byte[]? Alpha;
    public byte[]? Bump;

    public ManagedImage(int width, int height) { Width = width; Height = height; }
}
