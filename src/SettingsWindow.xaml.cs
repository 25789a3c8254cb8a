/*
 * A settings dialog that edits copies of the current values, bound to itself, and hands back a new
 * validated AppSettings in Result. Save builds and validates that object and only then sets
 * DialogResult. Any exception from building or validating it shows its message as a warning and
 * leaves the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using MusicFrameAssistant.Models;
using MusicFrameAssistant.Services;

namespace MusicFrameAssistant;

public partial class SettingsWindow : Window
{
    public IReadOnlyList<Option> EditionOptions { get; } =
    [
        new Option("经典版", "classic"),
        new Option("循环版", "loop"),
        new Option("畅听版", "listening")
    ];

    public IReadOnlyList<int> GridOptions { get; } = [1, 9, 12, 16];
    public string DefaultEdition { get; set; }
    public int DefaultGridCount { get; set; }
    public string TutorialUrl { get; set; }
    public AppSettings Result { get; private set; }

    /// <summary>
    /// The values are copied, so edits never touch current; a cancelled dialog leaves the caller's
    /// settings unchanged.
    /// </summary>
    public SettingsWindow(AppSettings current)
    {
        DefaultEdition = current.DefaultEdition;
        DefaultGridCount = current.DefaultGridCount;
        TutorialUrl = current.TutorialUrl;
        InitializeComponent();
        DataContext = this;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var settings = new AppSettings
            {
                DefaultEdition = DefaultEdition,
                DefaultGridCount = DefaultGridCount,
                TutorialUrl = TutorialUrl.Trim()
            };
            AppSettingsService.Validate(settings);
            // Result is set only after validation passes, so it stays null when the dialog is
            // cancelled.
            Result = settings;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "设置无效", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Opens and closes each combo's drop-down, with layout passes in between.
    /// </summary>
    internal void ExerciseForSmokeTest()
    {
        UpdateLayout();
        EditionCombo.IsDropDownOpen = true;
        UpdateLayout();
        EditionCombo.IsDropDownOpen = false;
        GridCombo.IsDropDownOpen = true;
        UpdateLayout();
        GridCombo.IsDropDownOpen = false;
    }

    public sealed record Option(string Name, string Value);
}
