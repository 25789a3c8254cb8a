/*
 * Holds title and artist, plus optional cover bytes that default to null.
 */
namespace MusicFrameAssistant.Services;

public sealed record Mp3Metadata(string Title, string Artist, byte[]? CoverData = null);
