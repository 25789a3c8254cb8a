/*
 * Shows a heading and a body text in a window that binds to its own properties and takes the
 * heading as its title.
 */
using System.Windows;

namespace MusicFrameAssistant;

public partial class InfoWindow : Window
{
    public string Heading { get; }
    public string ContentText { get; }

    public InfoWindow(string heading, string content)
    {
        Heading = heading;
        ContentText = content;
        InitializeComponent();
        DataContext = this;
        Title = heading;
    }
}
