namespace FenraLin.Net;

/// <summary>One distinct URL among a set of faces: what the URL is, whether it came from a
/// Home slot, and on how many faces it appears.</summary>
/// <command>Media</command>
public sealed record MediaLink(string Url, bool Home, int Faces);

/// <summary>Collapses <see cref="FaceMedia"/> rows into <see cref="MediaLink"/>s.</summary>
/// <command>Media</command>
public static class MediaLinks
{
    /// <summary>Only what a browser can open counts: absolute <c>http</c> and <c>https</c>
    /// URLs.</summary>
    public static bool Openable(string url) =>
        Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>Every Current slot first, then the Homes as their own rows — each on the
    /// slot it came from. A face with no Current falls back to its Home in the first
    /// pass.</summary>
    public static List<MediaLink> Of(IEnumerable<FaceMedia> faces)
    {
        // Materialized once because the faces are walked twice; a lazy source would otherwise be
        // enumerated twice.
        var all = faces.ToList();
        var links = new List<MediaLink>();
        // Keys compare ordinally, so URLs differing only in case or trailing space stay separate
        // links.
        var index = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (var face in all)
        {
            // An empty Current falls back to Home, yet the link is still marked Home false.
            var url = face.Current.Length > 0 ? face.Current : face.Home;
            if (!Openable(url)) continue;
            if (index.TryGetValue(url, out var i))
                links[i] = links[i] with { Faces = links[i].Faces + 1 };
            else
            {
                index[url] = links.Count;
                links.Add(new MediaLink(url, Home: false, Faces: 1));
            }
        }

        // Second pass, so every Current row precedes every Home row regardless of face
        // order.
        foreach (var face in all)
        {
            // Faces without a Current already used their Home in the first pass, so skipping them
            // avoids counting that face twice.
            if (face.Current.Length == 0 || !Openable(face.Home)) continue;
            if (index.TryGetValue(face.Home, out var h))
            {
                // A Current match supersedes this.
                if (links[h].Home) links[h] = links[h] with { Faces = links[h].Faces + 1 };
            }
            else
            {
                index[face.Home] = links.Count;
                links.Add(new MediaLink(face.Home, Home: true, Faces: 1));
            }
        }

        return links;
    }

    /// <summary>Tail-preserving truncation: keeps the head and the last 24 characters of a
    /// URL longer than <paramref name="max"/>, joined by an ellipsis.</summary>
    public static string Short(string url, int max = 90)
    {
        const string ellipsis = "…";
        if (url.Length <= max) return url;
        // With the default max of 90 the head is 65 characters, so 65 + 1 + 24 gives exactly 90; a
        // max below 25 makes head negative and the slice throws.
        int tail = 24, head = max - tail - ellipsis.Length;
        return url[..head] + ellipsis + url[^tail..];
    }
}
