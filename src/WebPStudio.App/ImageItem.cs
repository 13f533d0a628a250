/*
 * Holds the display state of one image in the batch list and exposes it to data binding. Outside
 * code drives it through Loaded, then Working, then one of Complete, Failed or Canceled. Each of
 * these calls updates the private status fields and raises a single change notification. All
 * display strings and brushes are computed on read from Info, Result and those fields, so they
 * always reflect the latest transition.
 */
using System.ComponentModel;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WebPStudio.Core;

namespace WebPStudio.App;

public sealed class ImageItem : INotifyPropertyChanged
{
    private LocalizedMessage _status;
    private Exception? _error;
    private bool _canceled;
    public ImageItem(string path)
    {
        Path = path;
        _status = TextCatalog.Message("Loading");
    }
    public string Path { get; }
    public string Name => System.IO.Path.GetFileName(Path);
    public ImageInfo? Info { get; private set; }
    public ConversionResult? Result { get; private set; }
    public BitmapSource? Thumbnail { get; private set; }
    public bool IsValid => Info is not null;
    public bool IsDone => Result is not null;
    public bool HasError { get; private set; }
    public string Dimensions => Info is { } i ? $"{i.Width} × {i.Height} px" : TextCatalog.Get("NotLoaded");
    public string InputSize => Info is not null ? FileSize.Format(Info.Bytes) : "—";
    public string OutputSize => Result is not null ? FileSize.Format(Result.OutputBytes) : "—";
    /// <summary>
    /// Percentages within 0.05 of zero count as the same size. For example, 12.34 shows as −12.3%,
    /// -8 passes 8 to the larger-size text, and 0.03 shows the same-size text.
    /// </summary>
    public string Savings => Result is null ? "" : Result.SavingsPercent > .05 ? "−" + Result.SavingsPercent.ToString("0.#", TextCatalog.Instance.Culture) + "%" : Result.SavingsPercent < -.05 ? TextCatalog.Get("PercentLarger", -Result.SavingsPercent) : TextCatalog.Get("SameSize");
    public Brush SavingsBrush => Color(Result is { SavingsPercent: < 0 } ? "#945A00" : "#147D45");
    public Brush StatusBrush => Color(HasError ? "#B42318" : (Result?.HasWarnings ?? false) ? "#945A00" : IsDone ? "#147D45" : "#5D6B82");
    /// <summary>
    /// A result with warnings overrides the stored status text.
    /// </summary>
    public string Status => Result?.HasWarnings == true ? TextCatalog.Get("ReviewResult") : _status.ToString();
    public string EncodingSummary => Result is not null ? TextCatalog.Get("EncodingSummary", Result.Lossless ? TextCatalog.Get("Lossless") : TextCatalog.Get("QualityValue", Result.Quality), Result.Width, Result.Height) + (Result.Images.Count > 1 ? " · " + TextCatalog.Get("ExtraExports", Result.Images.Count - 1) : "") : "";
    public string AnalysisDescription => Info?.Analysis is { } analysis ? analysis.Description + "\n\n" + TextCatalog.Get("AnalysisLimit") : "";
    /// <summary>
    /// The text is chosen in this order: a stored exception first. Next comes the result, with
    /// warning keys deduplicated across all exported images. After a cancellation it shows the
    /// retry hint. Otherwise it shows the analysis text, or the status when there is none.
    /// </summary>
    public string Detail => _error is not null ? TextCatalog.ForException(_error) : Result is { } r ? $"{r.OutputPath}\n{r.Width} × {r.Height} px · " + (r.Lossless ? TextCatalog.Get("Lossless") : TextCatalog.Get("QualityValue", r.Quality)) + (r.Similarity is null ? "" : "\n" + TextCatalog.Get("SsimValue", r.Similarity)) + "\n" + string.Join("\n", r.Images.SelectMany(i => i.Warnings).Distinct().Select(key => TextCatalog.Get(key))) + "\n\n" + AnalysisDescription : _canceled ? TextCatalog.Get("RetryHint") : (AnalysisDescription.Length > 0 ? AnalysisDescription : Status);
    public void Loaded(ImageInfo info)
    {
        Info = info; Thumbnail = Bitmap(info.Thumbnail); _status = TextCatalog.Message("Ready"); NotifyAll();
    }
    public void Working(LocalizedMessage status) { _status = status; HasError = false; _error = null; _canceled = false; NotifyAll(); }
    public void Complete(ConversionResult result) { Result = result; HasError = false; _error = null; _canceled = false; _status = TextCatalog.Message("Completed"); NotifyAll(); }
    /// <summary>
    /// Failed leaves Result in place, so IsDone can stay true while Detail shows the error.
    /// </summary>
    public void Failed(Exception error) { _status = TextCatalog.Message("ErrorStatus"); HasError = true; _error = error; NotifyAll(); }
    public void Canceled() { _status = TextCatalog.Message("Stopped"); HasError = false; _error = null; _canceled = true; NotifyAll(); }
    /// <summary>
    /// OnLoad decodes all the bytes during EndInit, so the stream can be disposed on return.
    /// Freezing lets the image be used from other threads.
    /// </summary>
    public static BitmapSource Bitmap(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
    /// <summary>
    /// Each call parses the hex string into a new frozen brush.
    /// </summary>
    public static Brush Color(string hex)
    {
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        brush.Freeze();
        return brush;
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// An empty property name tells bindings that every property changed.
    /// </summary>
    public void NotifyAll() => PropertyChanged?.Invoke(this, new(""));
}
