/*
 * Immutable records report file-conversion progress and each file's result.
 */
namespace MusicFrameAssistant.Services;

public sealed record AudioConversionProgress(string Message, string CurrentFile, int CompletedFiles, int TotalFiles)
{
    /// <summary>
    /// Guards zero totals by returning 0; for example, 3 of 4 files gives 75.
    /// </summary>
    public double Percent => TotalFiles > 0 ? (CompletedFiles * 100d / TotalFiles) : 0d;
}

public sealed record ConvertedAudioFile(string OriginalPath, string Mp3Path, bool WasConverted);
