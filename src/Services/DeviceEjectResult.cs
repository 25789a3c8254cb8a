/*
 * Immutable record pairing a device eject's success flag with a message.
 */
namespace MusicFrameAssistant.Services;

public sealed record DeviceEjectResult(bool Success, string Message);
