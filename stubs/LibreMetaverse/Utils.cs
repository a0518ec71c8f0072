// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace LibreMetaverse;

/// <summary>Conversions between the grid's wire forms and .NET values.</summary>
public static class Utils
{
    public static readonly byte[] EmptyBytes = [];

    public static readonly DateTime Epoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>UTF-8 text with the trailing zero the wire uses; an empty string gives no bytes at all</summary>
    public static byte[] StringToBytes(string str)
    {
        if (string.IsNullOrEmpty(str)) return EmptyBytes;
        if (!str.EndsWith('\0')) str += "\0";
        return Encoding.UTF8.GetBytes(str);
    }

    /// <summary>UTF-8 text, one trailing zero dropped</summary>
    public static string BytesToString(byte[] bytes)
        => bytes.Length > 0 && bytes[^1] == 0
            ? Encoding.UTF8.GetString(bytes, 0, bytes.Length - 1)
            : Encoding.UTF8.GetString(bytes);

    /// <summary>two 32-bit halves as one 64-bit value, the first the high half (a region handle from its corner)</summary>
    public static ulong UIntsToLong(uint a, uint b) => ((ulong)a << 32) | b;

    /// <summary>an asset type from its name in inventory and LLSD, Unknown for a name it doesn't know</summary>
    public static AssetType StringToAssetType(string type) => type switch
    {
        "texture" => AssetType.Texture,
        "sound" => AssetType.Sound,
        "callcard" => AssetType.CallingCard,
        "landmark" => AssetType.Landmark,
        "clothing" => AssetType.Clothing,
        "object" => AssetType.Object,
        "notecard" => AssetType.Notecard,
        "category" => AssetType.Folder,
        "lsltext" => AssetType.LSLText,
        "bodypart" => AssetType.Bodypart,
        "animatn" => AssetType.Animation,
        "gesture" => AssetType.Gesture,
        "link" => AssetType.Link,
        "link_f" => AssetType.LinkFolder,
        "mesh" => AssetType.Mesh,
        "settings" => AssetType.Settings,
        "material" => AssetType.Material,
        _ => AssetType.Unknown,
    };
}

/// <summary>Where the library's own log lines go.</summary>
public static class Logger
{
    static ILogger _log = NullLogger.Instance;

    public static void SetLoggerFactory(ILoggerFactory factory, string categoryName) => _log = factory.CreateLogger(categoryName);

    internal static void Log(string message, LogLevel level, Exception? ex = null) => _log.Log(level, ex, "{Message}", message);
}
