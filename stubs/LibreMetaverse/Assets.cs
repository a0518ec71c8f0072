// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
using System.Globalization;
using System.Text;
using LibreMetaverse.Imaging;
using Microsoft.Extensions.Logging;
using Sdcb.SimdCodecs.Jpeg2000;

namespace LibreMetaverse.Assets;

/// <summary>An asset as the grid stores it: its id and its bytes.</summary>
public class Asset
{
    /// <summary>
    /// Rebuilds asset types on plain text and a managed JPEG 2000 decoder: notecards and gestures
    /// in the viewers' text formats, and textures decoded into a ManagedImage. Asset is a concrete
    /// class here and carries no asset type. In LibreMetaverse, Asset is abstract, and each
    /// subclass reports its AssetType and has its own Encode and Decode.
    /// </summary>
    public UUID AssetID;
    public byte[] AssetData = Utils.EmptyBytes;

    public Asset() { }
    public Asset(UUID assetID, byte[] assetData) { AssetID = assetID; AssetData = assetData; }
}

/// <summary>A notecard: its text in the Linden text format (version 2, no embedded items).</summary>
public class AssetNotecard : Asset
{
    public string BodyText = "";

    /// <summary>
    /// This always writes an embedded item count of 0. LibreMetaverse's notecard also keeps a list
    /// of embedded items and writes them into the body.
    /// </summary>
    public void Encode()
    {
        var body = BodyText ?? "";
        var text = "Linden text version 2\n{\nLLEmbeddedItems version 1\n{\ncount 0\n}\n"
                 + $"Text length {Encoding.UTF8.GetByteCount(body)}\n{body}}}\n";
        AssetData = Utils.StringToBytes(text);
    }
}

public enum GestureStepType : byte { Animation, Sound, Chat, Wait, EOF }

public abstract class GestureStep
{
    public abstract GestureStepType GestureStepType { get; }
}

public class GestureStepAnimation : GestureStep
{
    public override GestureStepType GestureStepType => GestureStepType.Animation;
    public string Name = "";
    public UUID ID;
    /// <summary>true to start the animation, false to stop it</summary>
    public bool AnimationStart = true;
}

public class GestureStepSound : GestureStep
{
    public override GestureStepType GestureStepType => GestureStepType.Sound;
    public string Name = "";
    public UUID ID;
}

public class GestureStepChat : GestureStep
{
    public override GestureStepType GestureStepType => GestureStepType.Chat;
    public string Text = "";
}

public class GestureStepWait : GestureStep
{
    public override GestureStepType GestureStepType => GestureStepType.Wait;
    public float WaitTime;
    public bool WaitForTime;
    public bool WaitForAnimation;
}

/// <summary>
/// A gesture in the viewers' text format, version 2: one field a line (version, trigger key, key
/// mask, trigger, replacement, step count), then per step its type and fields.
/// </summary>
public class AssetGesture : Asset
{
    public byte TriggerKey;
    public uint TriggerKeyMask;
    public string Trigger = "";
    public string ReplaceWith = "";
    public List<GestureStep> Sequence = [];

    public AssetGesture() { }
    public AssetGesture(UUID assetID, byte[] assetData) : base(assetID, assetData) { }

    public bool Decode()
    {
        try
        {
            var lines = Utils.BytesToString(AssetData).Split('\n');
            int i = 0;
            string Next() => lines[i++].TrimEnd('\r');
            if (int.Parse(Next(), CultureInfo.InvariantCulture) != 2) throw new FormatException("only version 2 gestures are known");
            TriggerKey = byte.Parse(Next(), CultureInfo.InvariantCulture);
            TriggerKeyMask = uint.Parse(Next(), CultureInfo.InvariantCulture);
            Trigger = Next();
            ReplaceWith = Next();
            int count = int.Parse(Next(), CultureInfo.InvariantCulture);
            if (count < 0) throw new FormatException("a negative step count");
            var steps = new List<GestureStep>();
            for (int n = 0; n < count; n++)
            {
                var type = (GestureStepType)int.Parse(Next(), CultureInfo.InvariantCulture);
                if (type == GestureStepType.EOF) break;
                switch (type)
                {
                    case GestureStepType.Animation:
                        // Flags 0 starts the animation, 1 stops it.
                        steps.Add(new GestureStepAnimation { Name = Next(), ID = new UUID(Next()), AnimationStart = uint.Parse(Next(), CultureInfo.InvariantCulture) == 0 });
                        break;
                    case GestureStepType.Sound:
                        var sound = new GestureStepSound { Name = Next(), ID = new UUID(Next()) };
                        Next();
                        steps.Add(sound);
                        break;
                    case GestureStepType.Chat:
                        var chat = new GestureStepChat { Text = Next() };
                        Next();
                        steps.Add(chat);
                        break;
                    case GestureStepType.Wait:
                        var wait = new GestureStepWait { WaitTime = float.Parse(Next(), CultureInfo.InvariantCulture) };
                        uint flags = uint.Parse(Next(), CultureInfo.InvariantCulture);
                        wait.WaitForTime = (flags & 0x01) != 0;
                        wait.WaitForAnimation = (flags & 0x02) != 0;
                        steps.Add(wait);
                        break;
                    default:
                        throw new FormatException($"unknown step type {(int)type}");
                }
            }
            Sequence = steps;
            return true;
        }
        catch (Exception e) when (e is FormatException or OverflowException or IndexOutOfRangeException)
        {
            Logger.Log("Can't decode a gesture: " + e.Message, LogLevel.Error);
            return false;
        }
    }

    public void Encode()
    {
        var sb = new StringBuilder();
        sb.Append("2\n").Append(TriggerKey).Append('\n').Append(TriggerKeyMask).Append('\n')
          .Append(Trigger).Append('\n').Append(ReplaceWith).Append('\n').Append(Sequence.Count).Append('\n');
        foreach (var step in Sequence)
        {
            sb.Append((int)step.GestureStepType).Append('\n');
            switch (step)
            {
                case GestureStepAnimation a:
                    sb.Append(a.Name).Append('\n').Append(a.ID).Append('\n').Append(a.AnimationStart ? "0\n" : "1\n");
                    break;
                case GestureStepSound s:
                    sb.Append(s.Name).Append('\n').Append(s.ID).Append("\n0\n");
                    break;
                case GestureStepChat c:
                    sb.Append(c.Text).Append("\n0\n");
                    break;
                case GestureStepWait w:
                    sb.Append(w.WaitTime.ToString("0.000000", CultureInfo.InvariantCulture)).Append('\n')
                      .Append((w.WaitForTime ? 1 : 0) | (w.WaitForAnimation ? 2 : 0)).Append('\n');
                    break;
            }
        }
        AssetData = Utils.StringToBytes(sb.ToString());
    }
}

/// <summary>A texture: a JPEG 2000 codestream, decoded into its channels.</summary>
public class AssetTexture : Asset
{
    public ManagedImage? Image;

    public AssetTexture(UUID assetID, byte[] assetData) : base(assetID, assetData) { }

    /// <summary>
    /// Decodes into <see cref="Image"/>: one component is grey, two grey and alpha, three colour,
    /// four colour and alpha, a fifth the bump map. False when the data doesn't decode.
    /// </summary>
    public bool Decode()
    {
        try
        {
            var j2k = Jpeg2000Decoder.Decode(AssetData, CancellationToken.None);
            var samples = j2k.To8Bit();
            int n = j2k.Width * j2k.Height, k = j2k.Components;
            byte[] Plane(int c)
            {
                var p = new byte[n];
                for (int i = 0; i < n; i++) p[i] = samples[i * k + c];
                return p;
            }
            var image = new ManagedImage(j2k.Width, j2k.Height);
            switch (k)
            {
                case 1 or 2:
                    image.Channels = ManagedImage.ImageChannels.Gray;
                    image.Red = image.Green = image.Blue = Plane(0);
                    if (k == 2) { image.Channels |= ManagedImage.ImageChannels.Alpha; image.Alpha = Plane(1); }
                    break;
                default:
                    image.Channels = ManagedImage.ImageChannels.Color;
                    image.Red = Plane(0); image.Green = Plane(1); image.Blue = Plane(2);
                    if (k >= 4) { image.Channels |= ManagedImage.ImageChannels.Alpha; image.Alpha = Plane(3); }
                    if (k >= 5) { image.Channels |= ManagedImage.ImageChannels.Bump; image.Bump = Plane(4); }
                    break;
            }
            Image = image;
            return true;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Logger.Log("Can't decode a texture: " + e.Message, LogLevel.Warning);
            return false;
        }
    }
}
