/*
 * A sync-progress snapshot carrying its stage, message, current file, byte counts, throughput and
 * an optional remaining time.
 */
using System;

namespace MusicFrameAssistant.Models;

public enum SyncStage { Preparing, Copying, Verifying, Completed }

public sealed record SyncProgress(
    SyncStage Stage,
    string Message,
    string CurrentFile,
    long CompletedBytes,
    long TotalBytes,
    double BytesPerSecond,
    TimeSpan? Remaining)
{
    /// <summary>
    /// A zero total yields 0 instead of dividing by zero; otherwise, for example, 50 of 200 bytes
    /// gives 25, clamped to 0–100.
    /// </summary>
    public double Percent => TotalBytes == 0
        ? 0
        : Math.Clamp(CompletedBytes * 100.0 / TotalBytes, 0, 100);
}
