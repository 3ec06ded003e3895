/*
 * Shows a modal, colour-coded message dialog whose header style and icon depend on the message
 * kind. Callers go through the static Show, which creates the window with its owner, fills it
 * through Apply and then blocks in ShowDialog. The dialog stays open until OK or Escape closes it.
 * An optional list of skipped sites appears as a scrollable details section beneath the body;
 * without entries that section stays collapsed.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ConnectAudit.Desktop;

public sealed partial class ConnectAuditMessageWindow : Window
{
    /// <summary>
    /// Private, so every instance is created through Show and always has Apply run before it is
    /// displayed.
    /// </summary>
    private ConnectAuditMessageWindow()
    {
        InitializeComponent();
    }

    internal static void Show(
        Window? owner,
        ConnectAuditMessageKind kind,
        string title,
        string body,
        string? subtitle = null,
        IReadOnlyList<SkippedSiteSummary>? skippedSites = null)
    {
        // Owner is set before ShowDialog, so CenterOwner can position the dialog over the owner
        // window; a null owner still shows the dialog.
        var window = new ConnectAuditMessageWindow { Owner = owner };
        window.Apply(kind, title, body, subtitle, skippedSites);
        window.ShowDialog();
    }

    private void Apply(
        ConnectAuditMessageKind kind,
        string title,
        string body,
        string? subtitle,
        IReadOnlyList<SkippedSiteSummary>? skippedSites)
    {
        // The window caption is fixed; the caller's title goes into the coloured header instead.
        Title = "Connect Audit";
        TitleText.Text = title;
        BodyText.Text = body;
        SubtitleText.Text = subtitle ?? string.Empty;
        // A null, empty or whitespace subtitle collapses its line, so the header leaves no blank
        // gap.
        SubtitleText.Visibility = string.IsNullOrWhiteSpace(subtitle) ? Visibility.Collapsed : Visibility.Visible;

        // Any kind other than Error, Warning and Success, including Information, falls to the
        // default branch with the "i" glyph.
        var (header, accent, glyph) = kind switch
        {
            ConnectAuditMessageKind.Error =>
                (new SolidColorBrush(Color.FromRgb(0xB9, 0x1C, 0x1C)), new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26)), "✕"),
            ConnectAuditMessageKind.Warning =>
                (new SolidColorBrush(Color.FromRgb(0xB4, 0x53, 0x09)), new SolidColorBrush(Color.FromRgb(0xD9, 0x77, 0x06)), "!"),
            ConnectAuditMessageKind.Success =>
                (new SolidColorBrush(Color.FromRgb(0x04, 0x78, 0x57)), new SolidColorBrush(Color.FromRgb(0x05, 0x96, 0x69)), "✓"),
            _ =>
                (new SolidColorBrush(Color.FromRgb(0x37, 0x30, 0xA3)), new SolidColorBrush(Color.FromRgb(0x4F, 0x46, 0xE5)), "i"),
        };

        HeaderBar.Background = header;
        IconGlyph.Text = glyph;
        IconGlyph.Foreground = accent;

        // The pattern rejects both a null list and an empty one, so the details panel appears only
        // when at least one site is listed.
        if (skippedSites is { Count: > 0 })
        {
            DetailsPanel.Visibility = Visibility.Visible;
            foreach (var site in skippedSites)
            {
                DetailsList.Children.Add(BuildSkippedSiteBlock(site));
            }
        }
    }

    /// <summary>
    /// Each site becomes a bold name line, a URL line that is left out when blank, and the reason,
    /// with a bottom rule separating it from the next entry.
    /// </summary>
    private static UIElement BuildSkippedSiteBlock(SkippedSiteSummary site)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        panel.Children.Add(new TextBlock
        {
            Text = site.SiteName,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x7F, 0x1D, 0x1D)),
            TextWrapping = TextWrapping.Wrap,
        });

        if (!string.IsNullOrWhiteSpace(site.SiteWebUrl))
        {
            panel.Children.Add(new TextBlock
            {
                Text = site.SiteWebUrl,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(0xB9, 0x1C, 0x1C)),
                Margin = new Thickness(0, 2, 0, 4),
                TextWrapping = TextWrapping.Wrap,
            });
        }

        panel.Children.Add(new TextBlock
        {
            Text = site.Reason,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(0x99, 0x1B, 0x1B)),
            TextWrapping = TextWrapping.Wrap,
        });

        return new Border
        {
            Child = panel,
            Padding = new Thickness(0, 0, 0, 8),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xFE, 0xCA, 0xCA)),
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
