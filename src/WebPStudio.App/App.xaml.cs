/*
 * Startup applies the saved language and then claims a per-session named mutex through AppSession.
 * If another instance holds the mutex, or opening it is denied, a localized notice is shown and
 * the app exits with code 2. Otherwise the session is kept until OnExit releases it.
 */
using System.Threading;
using System.Windows;
using WebPStudio.Core;

namespace WebPStudio.App;

public partial class App : Application
{
    private AppSession? _session;
    protected override void OnStartup(StartupEventArgs e)
    {
        TextCatalog.Instance.SetLanguage(new LanguagePreference().Load());
        try { _session = AppSession.TryOpen(); }
        catch (UnauthorizedAccessException) { }
        if (_session is null) { MessageBox.Show(TextCatalog.Get("Error.AppBusy"), "WebP Converter", MessageBoxButton.OK, MessageBoxImage.Information); Shutdown(2); return; }
        base.OnStartup(e);
    }
    protected override void OnExit(ExitEventArgs e) { _session?.Dispose(); base.OnExit(e); }
}

public sealed class AppSession : IDisposable
{
    public const string MutexName = @"Local\ValbeTixStudio.WebPConverter.Session";
    private readonly Mutex _mutex;
    private AppSession(Mutex mutex) => _mutex = mutex;
    public static AppSession? TryOpen(string mutexName = MutexName)
    {
        // The mutex is never acquired. Only whether this call created the name matters, and
        // holding the handle keeps the name alive for later instances.
        var mutex = new Mutex(false, mutexName, out var createdNew);
        if (createdNew) return new AppSession(mutex);
        mutex.Dispose();
        return null;
    }
    public void Dispose() => _mutex.Dispose();
}
