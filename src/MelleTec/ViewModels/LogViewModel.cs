using System.Collections.ObjectModel;
using MelleTec.Services;

namespace MelleTec.ViewModels;

/// <summary>日志页的视图模型：启动器的全部日志行，新行实时追加。</summary>
public class LogViewModel : ViewModelBase
{
    // Captured on the thread that creates the view model (the UI thread in the app); log lines may
    // arrive on any thread, so they are posted back to it. Without a context they are added inline.
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;

    /// <summary>日志行（从旧到新）。</summary>
    public ObservableCollection<string> Lines { get; }

    public LogViewModel()
    {
        Lines = new ObservableCollection<string>(LogService.Instance.Lines);
        LogService.Instance.LineAdded += line =>
        {
            if (_context is null) Lines.Add(line);
            else _context.Post(_ => Lines.Add(line), null);
        };
    }
}
