/*
 * Holds application-wide defaults: the starting edition, the starting grid count and the tutorial
 * address.
 */
namespace MusicFrameAssistant.Models;

public sealed class AppSettings
{
    public const string DefaultTutorialUrl = "https://tutorial.example";

    public string DefaultEdition { get; set; } = "classic";
    public int DefaultGridCount { get; set; } = 16;
    public string TutorialUrl { get; set; } = DefaultTutorialUrl;
}
