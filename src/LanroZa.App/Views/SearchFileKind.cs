namespace LanroZa.App.Views;

/// <summary>The icon a file or folder shows in search results and the share window, from its
/// name's extension.</summary>
public static class SearchFileKind
{
    static readonly Dictionary<string, string> ByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = Picture, [".jpeg"] = Picture, [".png"] = Picture, [".gif"] = Picture, [".heic"] = Picture,
        [".webp"] = Picture, [".bmp"] = Picture, [".tif"] = Picture, [".tiff"] = Picture, [".svg"] = Picture,
        [".mp4"] = Video, [".mov"] = Video, [".mkv"] = Video, [".avi"] = Video, [".webm"] = Video, [".m4v"] = Video,
        [".mp3"] = Audio, [".m4a"] = Audio, [".wav"] = Audio, [".flac"] = Audio, [".ogg"] = Audio, [".aac"] = Audio,
        [".zip"] = Archive, [".7z"] = Archive, [".rar"] = Archive, [".tar"] = Archive, [".gz"] = Archive,
        [".pdf"] = Pdf,
    };

    const string Folder = "\uE8B7";
    const string Document = "\uE8A5";
    const string Picture = "\uEB9F";
    const string Video = "\uE714";
    const string Audio = "\uE8D6";
    const string Archive = "\uF012";
    const string Pdf = "\uEA90";

    /// <summary>A Segoe Fluent Icons glyph; a plain document for an unknown extension.</summary>
    public static string Glyph(string name, bool isFolder) =>
        isFolder ? Folder : ByExtension.GetValueOrDefault(Path.GetExtension(name), Document);
}
