/*
 * Builds a side-by-side comparison window that shows the original image next to its converted
 * output, with size captions, warnings, an optional analysis expander and an optional button that
 * copies an HTML snippet. When the conversion yielded more than one export, a combo box lets the
 * user pick one. Each pick calls the supplied loader asynchronously, and only the newest request
 * may replace the right-hand card. A cancellation source and a closed flag, shared by the Closed
 * and SelectionChanged handlers, cancel superseded requests and drop results that arrive after the
 * window closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using WebPStudio.Core;

namespace WebPStudio.App;

public sealed class PreviewWindow : Window
{
    public PreviewWindow(string name, byte[] original, byte[] converted, ConversionResult result, Func<ExportedImage, CancellationToken, Task<byte[]>>? loadPreview = null)
    {
        SetResourceReference(StyleProperty, typeof(Window));
        Title = TextCatalog.Get("CompareTitle", name);
        Language = XmlLanguage.GetLanguage(TextCatalog.Instance.Culture.Name);
        // The size is capped at 1100 by 850 but stays 60 pixels under the work area, so a
        // 1000-pixel-wide work area gives a width of 940.
        Width = Math.Min(1100, SystemParameters.WorkArea.Width - 60);
        Height = Math.Min(850, SystemParameters.WorkArea.Height - 60);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new Grid { Margin = new Thickness(24) }; root.RowDefinitions.Add(new() { Height = GridLength.Auto }); root.RowDefinitions.Add(new()); root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var top = new StackPanel { Margin = new Thickness(0, 0, 0, 16) }; top.Children.Add(new TextBlock { Text = name, FontSize = 23, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        // The selector is always built but only shown for two or more exports. Index 0 matches the
        // initial right-hand card, which describes the first export.
        var selector = new ComboBox { Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 290, MaxWidth = 600, ItemsSource = result.Images.Select(i => $"{i.FormatName} · {i.Width} × {i.Height} px · {FileSize.Format(i.Bytes)}").ToArray(), SelectedIndex = 0 };
        AutomationProperties.SetName(selector, TextCatalog.Get("ChooseExport"));
        if (result.Images.Count > 1) top.Children.Add(selector);
        root.Children.Add(top);
        var pair = new Grid(); pair.ColumnDefinitions.Add(new()); pair.ColumnDefinitions.Add(new() { Width = new GridLength(20) }); pair.ColumnDefinitions.Add(new()); Grid.SetRow(pair, 1);
        root.Children.Add(pair);
        pair.Children.Add(Panel(TextCatalog.Get("Original"), original, FileSize.Format(result.InputBytes)));
        // The first card is titled "WebP" and uses the converted bytes. Cards built on later
        // selections are titled with the chosen export's format name instead.
        var outputPanel = Panel("WebP", converted, Size(result.Images[0])); Grid.SetColumn(outputPanel, 2); pair.Children.Add(outputPanel);

        var bottom = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        var warning = new TextBlock { Foreground = ImageItem.Color("#945A00"), FontSize = 12, TextWrapping = TextWrapping.Wrap };
        // Warnings are catalog keys, which are translated and shown one per line.
        warning.Text = string.Join("\n", result.Images[0].Warnings.Select(key => TextCatalog.Get(key)));
        bottom.Children.Add(warning);
        if (result.Analysis is { } analysis)
        {
            var analysisPanel = new Expander { Header = TextCatalog.Get("AnalysisTitle", name), Margin = new Thickness(0, 8, 0, 4) };
            analysisPanel.Content = new TextBlock { Text = analysis.Description + "\n" + TextCatalog.Get("AnalysisLimit"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = ImageItem.Color("#5D6B82"), Margin = new Thickness(0, 8, 0, 8) };
            bottom.Children.Add(analysisPanel);
        }
        var note = new TextBlock { Text = TextCatalog.Get("PreviewNote"), Foreground = ImageItem.Color("#5D6B82"), Margin = new Thickness(0, 8, 0, 0), FontSize = 12, TextWrapping = TextWrapping.Wrap };
        if (result.SnippetPath is { } snippet)
        {
            var copyHtml = new Button { Content = TextCatalog.Get("CopyHtml"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
            // The snippet file is read on every click. Files over 131,072 bytes raise the catalog
            // IO error instead of being copied. Any exception is shown in the note rather than
            // propagating out of the click handler.
            copyHtml.Click += (_, _) => { try { if (new FileInfo(snippet).Length > 131_072) throw TextCatalog.IO("Error.IO"); Clipboard.SetText(File.ReadAllText(snippet)); note.Text = TextCatalog.Get("HtmlCopied"); } catch (Exception exception) { note.Text = TextCatalog.ForException(exception); } };
            bottom.Children.Add(copyHtml);
        }
        bottom.Children.Add(note);
        // Capping the bottom area at 230 makes long warnings or analysis text scroll instead of
        // squeezing the image row.
        var bottomScroll = new ScrollViewer { Content = bottom, MaxHeight = 230, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(bottomScroll, 2);
        root.Children.Add(bottomScroll);

        // Both handlers capture these locals. Closing cancels any pending preview, and the flag
        // stops late results from touching the window.
        CancellationTokenSource? previewCancellation = null; var closed = false; Closed += (_, _) => { closed = true; previewCancellation?.Cancel(); };
        selector.SelectionChanged += async (_, _) =>
        {
            // Without a loader, changing the selection does nothing.
            if (loadPreview is null || selector.SelectedIndex < 0) return;
            // The earlier request is cancelled before the new source becomes current. The using
            // declaration disposes this source when the handler ends.
            previewCancellation?.Cancel(); using var request = new CancellationTokenSource(); previewCancellation = request;
            var export = result.Images[selector.SelectedIndex];
            note.Text = TextCatalog.Get("CreatingPreview"); outputPanel.Opacity = .35;
            // Cancellation is swallowed silently. Other errors reach the note only if this request
            // is still live. The finally block restores full opacity only while this request is
            // the newest one, so a newer pending load keeps the card dimmed.
            try
            {
                var preview = await loadPreview(export, request.Token);
                // This drops a stale result, so a slower earlier load cannot overwrite the card
                // for a newer selection.
                if (closed || request.IsCancellationRequested) return;
                // The whole card is rebuilt because Panel produces a complete bordered card, not
                // an updatable image.
                pair.Children.Remove(outputPanel); outputPanel = Panel(export.FormatName, preview, Size(export)); Grid.SetColumn(outputPanel, 2); pair.Children.Add(outputPanel);
                warning.Text = string.Join("\n", export.Warnings.Select(key => TextCatalog.Get(key)));
                note.Text = TextCatalog.Get("PreviewNote");
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (!closed && !request.IsCancellationRequested) note.Text = TextCatalog.ForException(ex); }
            finally { if (ReferenceEquals(previewCancellation, request)) { previewCancellation = null; outputPanel.Opacity = 1; } }
        };
        Content = root;
    }
    /// <summary>
    /// Returns a white rounded card with three rows: a title, an image scaled uniformly to keep its
    /// aspect ratio, and a size caption.
    /// </summary>
    static Border Panel(string title, byte[] bytes, string size)
    {
        var grid = new Grid{ Margin = new Thickness(16) };
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto }); grid.RowDefinitions.Add(new()); grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, FontSize = 17, Margin = new Thickness(0, 0, 0, 16) });
        var image = new Image { Source = ImageItem.Bitmap(bytes), Stretch = Stretch.Uniform }; Grid.SetRow(image, 1); grid.Children.Add(image);
        var caption = new TextBlock { Text = size, Foreground = ImageItem.Color("#5D6B82"), Margin = new Thickness(0, 16, 0, 0) }; Grid.SetRow(caption, 2); grid.Children.Add(caption);
        return new Border { Child = grid, Background = Brushes.White, BorderBrush = ImageItem.Color("#E1E7F0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12) };
    }
    /// <summary>
    /// A lossless export yields "size · Lossless", while a lossy one shows its quality value
    /// instead. " · " plus the target text is appended only when TargetMet is true; false or null
    /// adds nothing.
    /// </summary>
    internal static string Size(ExportedImage export) => FileSize.Format(export.Bytes) + " · " + (export.Lossless ? TextCatalog.Get("Lossless") : TextCatalog.Get("QualityValue", export.Quality)) + (export.TargetMet == true ? " · " + TextCatalog.Get("TargetReached") : "");
}
