/*
 * Result of a sync precheck: a go/no-go flag, the bytes needed and free, the track count, a time
 * estimate and any errors.
 */
using System;
using System.Collections.Generic;
namespace MusicFrameAssistant.Models;

public sealed record SyncPreflightResult(
    bool CanSync,
    long RequiredBytes,
    long AvailableBytes,
    int TrackCount,
    TimeSpan EstimatedTime,
    IReadOnlyList<string> Errors);
