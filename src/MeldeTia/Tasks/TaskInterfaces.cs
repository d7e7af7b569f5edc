using System;
using System.ComponentModel;
using System.Windows.Threading;

namespace MeldeTia.Tasks
{
    public enum TaskProgressMode { Indefinite, Definite }

    public class StatusDetails { }

    public interface IStatusReporter
    {
        void ReportStatus(string text, StatusDetails details = null);
    }

    /// <summary>The view a running task's work function has of its task.</summary>
    public interface ISyncContext : IStatusReporter
    {
        bool IsCancelled { get; }
        void SetStatus(string status, double? progress = null);
        void ThrowIfCancelled();
        void RegisterCancelCallback(Action ev);
    }

    public interface ITaskWithProgress : INotifyPropertyChanged
    {
        string StatusText { get; }
        TaskProgressMode ProgressMode { get; }
        double Progress { get; }
        bool IsRunning { get; }
        void Cancel();
        IDisposable WhenDone(Action<TaskResult<object>> onDone, Dispatcher asyncDispatcherHint);
    }

    /// <summary>
    /// Adds a typed result to ITaskWithProgress. Only ITrackableTask below adds Start(), so code
    /// holding this type can watch, cancel and await a task but not start it.
    /// </summary>
    public interface IPossiblyTrackableTask<T> : ITaskWithProgress
    {
        TaskResult<T>? Result { get; }
        IDisposable RegisterCompletion(Action<TaskResult<T>> onDone, Dispatcher asyncDispatcherHint = null);
    }

    public interface ITrackableTask<T> : IPossiblyTrackableTask<T>
    {
        void Start();
    }
}
