using System.Windows;

namespace MusicFrameAssistant;

public partial class App : Application
{
}
