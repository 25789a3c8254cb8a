namespace MusicFrameAssistant.Services;

public sealed class Mp3MetadataReader
{
    /// <summary>
    /// Title, artist and the first embedded picture. A file whose tags can't be read gives empty
    /// strings and no cover.
    /// </summary>
    public Mp3Metadata Read(string path)
    {
        try
        {
            using var file = TagLib.File.Create(path);
            var tag = file.Tag;
            return new Mp3Metadata(tag.Title ?? "", tag.FirstPerformer ?? "", tag.Pictures.FirstOrDefault()?.Data.Data);
        }
        catch (Exception ex) when (ex is TagLib.CorruptFileException or TagLib.UnsupportedFormatException)
        {
            return new Mp3Metadata("", "");
        }
    }
}
