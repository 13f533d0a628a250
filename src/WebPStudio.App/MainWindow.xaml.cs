/*
 * Acts as the application's main window and as its own binding source. Settings are exposed as
 * properties, and most setters call Refresh, so every binding re-reads its value after any change.
 * Files arrive from the file and folder dialogs, drag and drop, Ctrl+O and command-line arguments,
 * and all of them go through AddPathsAsync. That method gathers candidate files on a background
 * task and then inspects each one with the shared converter. Convert_Click turns the current
 * settings into ConversionOptions and converts the pending items one at a time. Import, conversion
 * and preview share one _busy flag and one CancellationTokenSource, and EndOperation resets both
 * afterwards.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using WebPStudio.Core;
using System.ComponentModel;
using System.Windows.Markup;
using System.Windows.Controls;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Globalization;
namespace WebPStudio.App;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Shared by import, conversion and preview, and called from Task.Run delegates rather than on
    /// the UI thread.
    /// </summary>
    private readonly WebPConverter _converter = new();
    /// <summary>
    /// Holds normalized paths, compared case-insensitively, so the same file is not queued twice.
    /// Every removal from Items must also remove the path here, as RemoveItem, Clear_Click and the
    /// import cancel path do.
    /// </summary>
    private readonly HashSet<string> _paths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Created anew at the start of each operation and disposed and nulled in EndOperation.
    /// Convert_Click and Window_Closing cancel it to stop whatever is running.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// True during an import, a conversion or a preview. The UI thread checks it to refuse a second
    /// operation.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Marks the busy period as an import, which switches the action text, the progress label and
    /// the percentage display.
    /// </summary>
    private bool _importing;
    private bool _manual;
    private bool _lossless;
    private bool _preserveTransparency = true;
    /// <summary>
    /// Set when the user closes the window while busy. EndOperation then calls Close again once the
    /// work has unwound.
    /// </summary>
    private bool _closeRequested;
    /// <summary>
    /// Rounded to an int whenever it is passed on to the converter or to target-size validation.
    /// </summary>
    private double _quality = 82;
    private double _progress;
    /// <summary>
    /// Set after each successful conversion and preferred over OutputDirectory by OpenFolder_Click.
    /// </summary>
    private string? _lastOutputDirectory;
    private string _outputDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "WebP");
    /// <summary>
    /// Values 0 to 3 index the width table in CreateConversionOptions, and 4 selects custom
    /// dimensions.
    /// </summary>
    private int _dimensionIndex;
    private string _customWidth = "";
    private string _customHeight = "";
    private bool _keepAspectRatio = true;
    private bool _allowUpscaling;
    private bool _useTargetSize;
    private bool _useResponsive;
    private bool _exportAvif;
    private bool _usePreset;
    private bool _budgetResize;
    /// <summary>
    /// Target size, minimum quality and widths stay raw text until ParseTarget and
    /// ResponsiveSettings.Parse check them.
    /// </summary>
    private string _targetKilobytes = "200";
    private string _minimumQuality = "50";
    private string _responsiveWidths = "480, 768, 1280, 1920";
    private int _presetIndex;
    private LocalizedMessage _notice = TextCatalog.Message("ReadyNotice");
    /// <summary>
    /// While this is set, Notice shows the exception's localized text in place of _notice.
    /// </summary>
    private Exception? _noticeException;
    private readonly LanguagePreference _languagePreference;
    private bool _noticeError;

    /// <summary>
    /// Uses a freshly created LanguagePreference.
    /// </summary>
    public MainWindow() : this(new LanguagePreference()) { }
    public MainWindow(LanguagePreference preference)
    {
        _languagePreference = preference;
        // The saved language is applied before InitializeComponent so that the first bound strings
        // already come from that catalog language.
        TextCatalog.Instance.SetLanguage(preference.Load());
        InitializeComponent();
        DataContext = this;
        // Each size is capped at the work area minus 40. A 1024-wide work area gives Width 984,
        // and MinWidth then becomes min(1040, 984) = 984, so the minimum never exceeds the
        // starting size.
        Width = Math.Min(1240, SystemParameters.WorkArea.Width - 40);
        Height = Math.Min(840, SystemParameters.WorkArea.Height - 40);
        MinWidth = Math.Min(1040, Width);
        MinHeight = Math.Min(650, Height);
        Language = XmlLanguage.GetLanguage(TextCatalog.Instance.Culture.Name);
        TextCatalog.Instance.LanguageChanged += OnLanguageChanged;
        // The catalog instance outlives the window, so the handler is detached on Closed.
        Closed += (_, _) => TextCatalog.Instance.LanguageChanged -= OnLanguageChanged;
    }

    public IReadOnlyList<LanguageOption> Languages { get; } =
    [
        new("en", "English", "EN"),
        new("hr", "Hrvatski", "HR"),
        new("de", "Deutsch", "DE")
    ];

    public string SelectedLanguage
    {
        get => TextCatalog.Instance.Code;
        set
        {
            // Unsupported codes and the current code are ignored. If saving fails, the language
            // still switches and only an error notice appears.
            if (!TextCatalog.IsSupported(value) || value == SelectedLanguage) return;
            TextCatalog.Instance.SetLanguage(value);
            if (!_languagePreference.Save(value)) SetNotice(TextCatalog.Message("Error.PreferenceSave"), true);
        }
    }
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        Language = XmlLanguage.GetLanguage(TextCatalog.Instance.Culture.Name);
        // Each item raises its own change notifications so that its localized texts are read
        // again.
        foreach (var item in Items) item.NotifyAll();
        Refresh();
    }

    public ObservableCollection<ImageItem> Items { get; } = [];
    public bool IsIdle => !_busy;
    public bool IsImporting => _importing;
    public bool IsEmpty => Items.Count == 0;
    public bool CanClear => !_busy && Items.Count > 0;
    public bool CanOpenFolder => !_busy && (_lastOutputDirectory is not null || Directory.Exists(OutputDirectory));
    public bool CanAct
    {
        get
        {
            // While busy, the action button acts as a stop button, so it must stay enabled.
            if (_busy) return true;
            // Otherwise it requires at least one valid, unconverted item, a non-blank output
            // folder, and no dimension or extra-setting error.
            return Items.Any(i => i.IsValid && !i.IsDone) &&
                   !string.IsNullOrWhiteSpace(OutputDirectory) && !HasDimensionError && !HasExtraError;
        }
    }
    public string QueueTitle => TextCatalog.Get("QueueTitle", Items.Count);
    /// <summary>
    /// The text is a stop label while busy, "all done" when every item is converted, and otherwise
    /// a convert label with the pending count.
    /// </summary>
    public string ActionText => _busy ? TextCatalog.Get(_importing ? "StopImport" : "StopConversion") :
        Items.Count > 0 && Items.All(i => i.IsDone) ? TextCatalog.Get("AllDone") :
        TextCatalog.Get("ConvertImages", Items.Count(i => i.IsValid && !i.IsDone));
    /// <summary>
    /// Automatic and Manual both read and write _manual, so they act as a mutually exclusive pair.
    /// </summary>
    public bool Automatic { get => !_manual; set { _manual = !value; Refresh(); } }
    public bool Manual { get => _manual; set { _manual = value; Refresh(); } }
    public bool Lossless { get => _lossless; set { _lossless = value; Refresh(); } }
    public bool LossyEnabled => !_lossless;
    public bool ShowManual => _manual && !_lossless;
    public double Quality { get => _quality; set { _quality = value; Refresh(); } }
    public int DimensionIndex { get => _dimensionIndex; set { _dimensionIndex = value; Refresh(); } }
    /// <summary>
    /// Custom size fields apply only when dimension index 4 is selected and no preset is active.
    /// </summary>
    public bool ShowCustomDimensions => !UsePreset && _dimensionIndex == 4;
    public string CustomWidth { get => _customWidth; set { _customWidth = value; Refresh(); } }
    public string CustomHeight { get => _customHeight; set { _customHeight = value; Refresh(); } }
    public bool KeepAspectRatio { get => _keepAspectRatio; set { _keepAspectRatio = value; Refresh(); } }
    public bool AllowUpscaling { get => _allowUpscaling; set { _allowUpscaling = value; Refresh(); } }
    public string DimensionError
    {
        get
        {
            if (!ShowCustomDimensions) return "";
            // Parses the custom size only to validate it and discards the result. Only an
            // ArgumentException becomes a message here; any other exception propagates.
            try { ResizeSettings.Parse(CustomWidth, CustomHeight, KeepAspectRatio, AllowUpscaling); return ""; }
            catch (ArgumentException error) { return TextCatalog.ForException(error); }
        }
    }
    public bool HasDimensionError => DimensionError.Length > 0;
    public string DimensionHint => UsePreset
        ? TextCatalog.Get("PresetDimensions")
        : ShowCustomDimensions
        ? KeepAspectRatio ? TextCatalog.Get("CustomRatioHint") : TextCatalog.Get("ExactHint")
        : TextCatalog.Get("DimensionHint");
    public bool PreserveTransparency { get => _preserveTransparency; set { _preserveTransparency = value; Refresh(); } }
    public string TransparencyHint => _preserveTransparency
        ? TextCatalog.Get("KeepAlphaHint")
        : TextCatalog.Get("FlattenHint");
    public string QualityHint => _lossless
        ? TextCatalog.Get("LosslessHint")
        : _manual ? TextCatalog.Get("ManualHint") : TextCatalog.Get("AutomaticHint");
    public string OutputDirectory { get => _outputDirectory; set { _outputDirectory = value; Refresh(); } }
    /// <summary>
    /// Raises change notifications only for itself and ProgressPercentage, not the full Refresh.
    /// </summary>
    public double Progress { get => _progress; set { _progress = value; Notify(); Notify(nameof(ProgressPercentage)); } }
    public string ProgressLabel => TextCatalog.Get(_importing ? "ImportProgress" : "ConversionProgress");
    /// <summary>
    /// Clamped to 0–100 and floored, so 66.67 shows as 66. During import a dash is shown, because
    /// import never updates Progress.
    /// </summary>
    public string ProgressPercentage => _importing ? "—" :
        TextCatalog.Get("ProgressPercent", Math.Floor(Math.Clamp(_progress, 0, 100)));
    public string Notice => _noticeException is null ? _notice.ToString() : TextCatalog.ForException(_noticeException);
    public Brush NoticeBrush => ImageItem.Color(_noticeError ? "#B42318" : "#5D6B82");
    public string Summary
    {
        get
        {
            // Totals count only items with a result. With none, the summary reports the queued
            // count and the combined input size.
            var results = Items.Where(i => i.Result is not null).Select(i => i.Result!).ToList();
            if (results.Count == 0)
            {
                return Items.Count > 0
                    ? TextCatalog.Get("InputSummary", Items.Count, FileSize.Format(Items.Sum(i => i.Info?.Bytes ?? 0)))
                    : TextCatalog.Get("ReadySummary");
            }

            var input = results.Sum(r => r.InputBytes);
            var output = results.Sum(r => r.OutputBytes);
            // A negative saving means the output grew. For example, 3 MB in and 4 MB out gives -1
            // MB, which is reported through "Larger" as 1 MB.
            var saved = input - output;
            var change = saved >= 0 ? TextCatalog.Get("Saved", FileSize.Format(saved)) : TextCatalog.Get("Larger", FileSize.Format(-saved));
            return TextCatalog.Get("DoneSummary", results.Count, Items.Count, change);
        }
    }
    /// <summary>
    /// The export summary appears when any result has more than one image. Otherwise the hint
    /// depends on whether anything is converted.
    /// </summary>
    public string SummaryHint => Items.Any(i => i.Result?.Images.Count > 1)
        ? TextCatalog.Get("ExportSummary", Items.Sum(i => i.Result?.Images.Count ?? 0),
            FileSize.Format(Items.Sum(i => i.Result?.TotalExportBytes ?? 0)))
        : Items.Any(i => i.IsDone) ? TextCatalog.Get("CompareHint") : TextCatalog.Get("AnalysisHint");

    private void SetNotice(LocalizedMessage text, bool error = false)
    {
        // Clears any stored exception so that the new message is the one shown.
        _notice = text; _noticeException = null; _noticeError = error; Refresh();
    }
    private void SetError(Exception error)
    {
        _noticeException = error; _noticeError = true; Refresh();
    }
    /// <summary>
    /// An empty property name tells WPF that every property changed, so all bindings refresh at
    /// once.
    /// </summary>
    private void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    private void Notify([CallerMemberName] string? property = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));

    public event PropertyChangedEventHandler? PropertyChanged;

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Skips the executable path and any switch starting with "--", and treats everything else
        // as a file or folder to import.
        var args = Environment.GetCommandLineArgs().Skip(1).Where(p => !p.StartsWith("--")).ToArray();
        if (args.Length > 0) await AddPathsAsync(args);
    }

    private async void AddFiles_Click(object sender, RoutedEventArgs e) => await PickFilesAsync();
    private async Task PickFilesAsync()
    {
        // Shared by the Add Files button and Ctrl+O, so it has its own busy guard.
        if (_busy) return;
        var dialog = new OpenFileDialog
        {
            Title = TextCatalog.Get("PickImages"),
            Multiselect = true,
            Filter = TextCatalog.Get("FileFilter")
        };
        if (dialog.ShowDialog(this) == true) await AddPathsAsync(dialog.FileNames);
    }

    private async void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var dialog = new OpenFolderDialog { Title = TextCatalog.Get("ImportFolder"), Multiselect = true };
        if (dialog.ShowDialog(this) == true) await AddPathsAsync(dialog.FolderNames);
    }

    private async Task AddPathsAsync(IEnumerable<string> paths)
    {
        if (_busy) return;
        // Set before the first await, so no second operation can begin while this one runs.
        _busy = true; _importing = true; _cancellation = new CancellationTokenSource();
        var token = _cancellation.Token;
        var added = 0; var skipped = 0; var failed = 0;
        SetNotice(TextCatalog.Message("LoadingImages"), false);
        try
        {
            // Runs on a background task. Only a folder's direct files are listed and filtered by
            // Supports, while explicit paths are kept as they are and checked later. The list
            // stops at 1000 candidates.
            var candidates = await Task.Run(() =>
            {
                var result = new List<string>();
                foreach (var path in paths)
                {
                    token.ThrowIfCancellationRequested();
                    if (Directory.Exists(path))
                    {
                        foreach (var child in Directory.EnumerateFiles(path))
                        {
                            token.ThrowIfCancellationRequested();
                            if (WebPConverter.Supports(child)) result.Add(child);
                            // Leaves the folder loop at the cap, and the check after it ends the
                            // outer loop as well.
                            if (result.Count >= 1000) break;
                        }
                    }
                    else result.Add(path);
                    if (result.Count >= 1000) break;
                }
                return result;
            }, token);
            foreach (var raw in candidates)
            {
                token.ThrowIfCancellationRequested();
                // The queue as a whole is capped at 1000 items, counting items from earlier
                // imports.
                if (Items.Count >= 1000) { SetNotice(TextCatalog.Message("QueueLimit"), false); break; }
                var path = SafePaths.Normalize(raw);
                // Unsupported files and paths already queued are counted as skipped rather than
                // failed.
                if (!WebPConverter.Supports(path) || !_paths.Add(path)) { skipped++; continue; }
                // The item is added before inspection so it appears in the list while it loads.
                var item = new ImageItem(path); Items.Add(item); Refresh();
                try
                {
                    var info = await Task.Run(() => _converter.Inspect(path, token), token);
                    item.Loaded(info); added++;
                }
                catch (OperationCanceledException)
                {
                    // A cancelled inspection leaves nothing half-loaded: the item and its path are
                    // removed, and the outer handler then reports that the import stopped.
                    Items.Remove(item); _paths.Remove(path); throw;
                }
                catch (Exception error) { item.Failed(error); failed++; }
                Refresh();
            }
            // The queue-limit suffix is added when either cap was reached, and the notice is shown
            // as an error when any file failed.
            SetNotice(TextCatalog.Message(
                "ImportSummary", added, skipped, failed,
                candidates.Count >= 1000 || Items.Count >= 1000
                    ? TextCatalog.Message("QueueLimitShort")
                    : ""),
                failed > 0);
        }
        catch (OperationCanceledException)
        {
            SetNotice(TextCatalog.Message("ImportStopped"), false);
        }
        catch (Exception error) { SetError(error); }
        finally { EndOperation(); }
    }

    private void ChooseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = TextCatalog.Get("PickOutput") };
        if (Directory.Exists(OutputDirectory)) dialog.InitialDirectory = OutputDirectory;
        if (dialog.ShowDialog(this) == true) OutputDirectory = dialog.FolderName;
    }

    private async void Convert_Click(object sender, RoutedEventArgs e)
    {
        // A second click while busy cancels the current import or conversion, since both use
        // _cancellation.
        if (_busy) { _cancellation?.Cancel(); SetNotice(TextCatalog.Message("Stopping"), false); return; }
        // A snapshot is taken, so items added or changed later are not picked up by this run.
        var pending = Items.Where(i => i.IsValid && !i.IsDone).ToList();
        if (pending.Count == 0) return;
        ConversionOptions options;
        try
        {
            // Settings are validated and the options are built before the folder is created, so
            // invalid input neither creates a directory nor sets the busy state.
            if (string.IsNullOrWhiteSpace(OutputDirectory)) throw TextCatalog.Argument("Error.OutputDirectory");
            var output = SafePaths.Normalize(OutputDirectory.Trim());
            options = CreateConversionOptions(output);
            // The normalized path is written back, so the field shows the folder that was actually
            // used.
            Directory.CreateDirectory(output); OutputDirectory = output;
        }
        catch (Exception error) { SetError(error); return; }

        _busy = true; _cancellation = new CancellationTokenSource();
        var token = _cancellation.Token;
        var completed = 0; var errors = 0; var processed = 0; Progress = 0; Refresh();
        try
        {
            foreach (var item in pending)
            {
                token.ThrowIfCancellationRequested();
                item.Working(TextCatalog.Message("Converting"));
                SetNotice(TextCatalog.Message("Processing", processed + 1, pending.Count, item.Name), false);
                var itemProcessing = true;
                // Progress<T> posts each report to the UI thread it was created on. itemProcessing
                // drops reports that arrive after this item has finished.
                IProgress<LocalizedMessage> progress = new Progress<LocalizedMessage>(text =>
                {
                    if (itemProcessing && _busy && !item.IsDone && !token.IsCancellationRequested) item.Working(text);
                });
                try
                {
                    var result = await Task.Run(() => _converter.Convert(item.Path, options, token, text => progress.Report(text)), token);
                    item.Complete(result); completed++; _lastOutputDirectory = options.OutputDirectory;
                }
                catch (OperationCanceledException) { item.Canceled(); throw; }
                catch (Exception error) { item.Failed(error); errors++; }
                finally { itemProcessing = false; }
                // With three pending items, finishing the second gives 200 / 3 ≈ 66.67.
                processed++; Progress = processed * 100.0 / pending.Count; Refresh();
            }
            // Warnings are counted across all pending items, but they shape the notice only when
            // there were no errors.
            var warnings = pending.Count(i => i.Result?.HasWarnings == true);
            SetNotice(errors > 0 ? TextCatalog.Message("ConversionErrors", completed, errors) :
                warnings > 0 ? TextCatalog.Message("ConversionWarnings", completed, warnings) :
                TextCatalog.Message("ConversionFinished", completed), errors > 0);
        }
        catch (OperationCanceledException) { SetNotice(TextCatalog.Message("ConversionStopped", completed), false); }
        catch (Exception error) { SetError(error); }
        finally { EndOperation(); }
    }

    private void EndOperation()
    {
        // Clears both flags and the token source for every kind of operation.
        _busy = false; _importing = false; _cancellation?.Dispose(); _cancellation = null;
        Refresh();
        // The second Close finds _busy false, so Window_Closing lets it proceed.
        if (_closeRequested) Close();
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the row's item.
        if (!_busy && sender is Button { Tag: ImageItem item }) RemoveItem(item);
    }

    private void RemoveItem(ImageItem item)
    {
        Items.Remove(item); _paths.Remove(item.Path); Refresh();
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        Items.Clear(); _paths.Clear(); Progress = 0;
        SetNotice(TextCatalog.Message("ListCleared"), false);
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // The most recent conversion folder takes precedence over the configured output folder.
        var target = _lastOutputDirectory ?? OutputDirectory;
        try
        {
            target = SafePaths.Normalize(target);
            if (!Directory.Exists(target)) throw new DirectoryNotFoundException();
            // With UseShellExecute set, the shell opens the folder.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception error) { SetError(error); }
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Copy is offered only for file drops and only while idle.
        e.Effects = !_busy && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void Window_Drop(object sender, DragEventArgs e)
    {
        if (!_busy && e.Data.GetData(DataFormats.FileDrop) is string[] paths) await AddPathsAsync(paths);
        e.Handled = true;
    }

    private async void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+O requires Control alone. Delete removes the selected item only while the list has
        // keyboard focus and nothing is running.
        if (e.Key == Key.O && Keyboard.Modifiers == ModifierKeys.Control)
        { e.Handled = true; await PickFilesAsync(); }
        else if (e.Key == Key.Delete && !_busy && ImageList.IsKeyboardFocusWithin && ImageList.SelectedItem is ImageItem item)
        { e.Handled = true; RemoveItem(item); }
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (!_busy) return;
        // Closing is postponed, the running work is cancelled, and EndOperation completes the
        // close.
        e.Cancel = true;
        _closeRequested = true;
        _cancellation?.Cancel();
        SetNotice(TextCatalog.Message("Closing"), false);
    }

    private async void ImageList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // An error shows its detail, an analysed but unconverted item shows its analysis, and only
        // a converted item opens a preview.
        if (_busy || ImageList.SelectedItem is not ImageItem item) return;
        if (item.HasError)
        {
            MessageBox.Show(this, item.Detail, item.Name, MessageBoxButton.OK, MessageBoxImage.Information); return;
        }
        if (item.Result is null)
        {
            if (item.Info is not null)
                MessageBox.Show(this,
                    $"{item.Dimensions} · {item.InputSize}\n\n{item.AnalysisDescription}", TextCatalog.Get("AnalysisTitle", item.Name),
                    MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            // The preview counts as busy work, so closing the window cancels it and other actions
            // stay locked.
            _busy = true; _cancellation = new CancellationTokenSource();
            var token = _cancellation.Token;
            SetNotice(TextCatalog.Message("CreatingPreview"), false);
            var result = item.Result;
            // Both previews, of the source and of the WebP output, are made one after the other on
            // a single background task.
            var previews = await Task.Run(() => (_converter.CreatePreview(item.Path, token), _converter.CreatePreview(result.OutputPath, token)), token);
            token.ThrowIfCancellationRequested();
            SetNotice(TextCatalog.Message("PreviewReady"), false);
            // The preview window gets a callback that renders each export on demand. ShowDialog
            // runs inside the try, so _busy stays true until the preview closes.
            new PreviewWindow(item.Name, previews.Item1, previews.Item2, result,
                    (export, cancellation) => Task.Run(() => _converter.CreatePreview(export.Path, cancellation), cancellation))
                { Owner = this }.ShowDialog();
        }
        catch (OperationCanceledException) { SetNotice(TextCatalog.Message("ReadyNotice"), false); }
        catch (Exception error) { SetError(error); }
        finally { EndOperation(); }
    }

    public bool UseTargetSize { get => _useTargetSize; set { _useTargetSize = value; Refresh(); } }
    public bool UseResponsive { get => _useResponsive; set { _useResponsive = value; Refresh(); } }
    public bool ExportAvif { get => _exportAvif; set { _exportAvif = value; Refresh(); } }
    public bool UsePreset { get => _usePreset; set { _usePreset = value; Refresh(); } }
    public bool UseManualDimensions => !UsePreset;
    public bool BudgetResize { get => _budgetResize; set { _budgetResize = value; Refresh(); } }
    public string TargetKilobytes { get => _targetKilobytes; set { _targetKilobytes = value; Refresh(); } }
    public string MinimumQuality { get => _minimumQuality; set { _minimumQuality = value; Refresh(); } }
    public string ResponsiveWidths { get => _responsiveWidths; set { _responsiveWidths = value; Refresh(); } }
    public int PresetIndex { get => _presetIndex; set { _presetIndex = value; Refresh(); } }
    /// <summary>
    /// PresetIndex is clamped to 0–3 and shifted by one, so index 2 gives preset value 3. When
    /// presets are off, the default value is used.
    /// </summary>
    private WebPreset ActivePreset => UsePreset ? (WebPreset)Math.Clamp(PresetIndex, 0, 3) + 1 : default;
    public string PresetHint
    {
        get
        {
            // Computed from PresetIndex even when no preset is active.
            var dimensions = WebPresets.Get((WebPreset)Math.Clamp(PresetIndex, 0, 3) + 1);
            return TextCatalog.Get("PresetHint", dimensions.MaximumWidth, dimensions.TypicalHeight);
        }
    }
    public string ExtraError
    {
        get
        {
            // Validates the target-size settings, and the responsive widths only when enabled.
            // Only an ArgumentException becomes a message.
            try { ParseTarget(); if (UseResponsive) ResponsiveSettings.Parse(ResponsiveWidths); return ""; }
            catch (ArgumentException error) { return TextCatalog.ForException(error); }
        }
    }
    public bool HasExtraError => ExtraError.Length > 0;
    public string OutputFormatLabel => ExportAvif ? "WebP + AVIF" : "WebP";

    private TargetSizeSettings? ParseTarget()
    {
        // Returns null when target size is off, so CreateConversionOptions then passes no target
        // settings.
        if (!UseTargetSize) return null;
        // NumberStyles.None accepts only plain digits, so "200" parses while " 200", "-5" and
        // "1,000" raise the localized argument error.
        if (!int.TryParse(TargetKilobytes, NumberStyles.None, CultureInfo.InvariantCulture, out var target))
            throw TextCatalog.Argument("Error.TargetSize");
        if (!int.TryParse(MinimumQuality, NumberStyles.None, CultureInfo.InvariantCulture, out var minimum))
            throw TextCatalog.Argument("Error.MinimumQuality");
        var settings = new TargetSizeSettings(target, minimum, BudgetResize);
        // Checked against the current quality mode and the rounded quality value.
        settings.Validate(ActiveQualityMode, (int)Math.Round(Quality));
        return settings;
    }

    private QualityMode ActiveQualityMode => _lossless ? QualityMode.Lossless :
        _manual ? QualityMode.Manual : QualityMode.Automatic;

    public ConversionOptions CreateConversionOptions(string directory)
    {
        // Parsing can throw an ArgumentException, which Convert_Click catches and shows as the
        // notice.
        ResizeSettings? custom = ShowCustomDimensions
            ? ResizeSettings.Parse(CustomWidth, CustomHeight, KeepAspectRatio, AllowUpscaling)
            : null;
        // The width limit is 0 for custom or preset sizing and for dimension index 0. Otherwise
        // the clamped index selects from the table, so index 2 gives 1280.
        return new ConversionOptions(directory, ActiveQualityMode, (int)Math.Round(Quality),
            ShowCustomDimensions || UsePreset ? 0 : new[] { 0, 1920, 1280, 800 }[Math.Clamp(DimensionIndex, 0, 3)],
            PreserveTransparency, custom, ParseTarget(),
            UseResponsive ? ResponsiveSettings.Parse(ResponsiveWidths) : null, ExportAvif, ActivePreset);
    }
}
