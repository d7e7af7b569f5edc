/*
 * Runs a work delegate on a dedicated single-threaded-apartment thread and exposes its status,
 * progress, result and cancellation. TaskFactory builds the same ProgressiveTask either started at
 * once or waiting for Start. The work receives the task itself as ISyncContext, reporting through
 * SetStatus (which raises PropertyChanged) and polling ThrowIfCancelled. When the work returns or
 * throws, ThreadProc clears IsRunning, stores a TaskResult and runs every pending completion
 * callback. Callbacks registered after that point run at once on the registering thread.
 */
using System;
using System.ComponentModel;
using Dravidor;
using System.Threading;
using System.Windows.Threading;
using MeldeTia.Tasks;

/// <summary>
/// A non-null Error marks failure, and in that case Value is left at its default.
/// </summary>
public struct TaskResult<ResultType>
{
	public ResultType Value;
	public Exception Error;

	public TaskResult(ResultType result)
	{
		Value = result;
		Error = null;
	}

	public TaskResult(Exception ex)
	{
		Value = default(ResultType);
		Error = ex;
	}
}

public static class TaskFactory
{
	public static IPossiblyTrackableTask<ResultType> StartNew<ResultType>(Func<ISyncContext, ResultType> work, IStatusReporter owner = null)
	{
		return new ProgressiveTask<ResultType>(work, owner, true);
	}

	public static ITrackableTask<ResultType> Create<ResultType>(Func<ISyncContext, ResultType> work, IStatusReporter owner = null)
	{
		return new ProgressiveTask<ResultType>(work, owner, false);
	}

	class ProgressiveTask<ResultType> : ITrackableTask<ResultType>, IPossiblyTrackableTask<ResultType>, ITaskWithProgress, INotifyPropertyChanged, ISyncContext, IStatusReporter
	{
		readonly Func<ISyncContext, ResultType> _Work;
		readonly Thread _Thread;

		IStatusReporter _Context;

		TaskResult<ResultType>? _Result;

		string _StatusText;
		TaskProgressMode _ProgressMode;
		double _Progress;
		CallbackRegistry<Action<TaskResult<ResultType>>> _AsyncCallbacks = new CallbackRegistry<Action<TaskResult<ResultType>>>();
		int _IsCancelled;
		CallbackRegistry<System.Action> _CancellationCallbacks = new CallbackRegistry<Action>();

		public event PropertyChangedEventHandler PropertyChanged;

		public ProgressiveTask(Func<ISyncContext, ResultType> work, IStatusReporter context, bool start)
		{
			_Work = work;
			_Context = context;
			_Thread = new Thread(ThreadProc);
			_Thread.SetApartmentState(ApartmentState.STA);
			if (start)
				_Thread.Start();
		}

		private void Notify(string propName)
		{
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propName));
		}

		public TaskResult<ResultType>? Result
		{
			get { return _Result; }
			set
			{
				_Result = value;
				// Exceptions from PropertyChanged handlers are swallowed here, so a failing
				// handler cannot stop result delivery in ThreadProc.
				try { Notify("Result"); } catch { }
			}
		}

		public string StatusText
		{
			get { return _StatusText; }
			private set
			{
				_StatusText = value;
				Notify("StatusText");
			}
		}

		public TaskProgressMode ProgressMode
		{
			get { return _ProgressMode; }
			private set
			{
				_ProgressMode = value;
				Notify("ProgressMode");
			}
		}


		public double Progress
		{
			get { return _Progress; }
			private set
			{
				_Progress = value;
				Notify("Progress");
			}
		}

		bool _IsRunning = true;
		public bool IsRunning
		{
			get { return _IsRunning; }
			private set
			{
				_IsRunning = value;
				Notify("IsRunning");
			}
		}

		public IDisposable RegisterCompletion(System.Action<TaskResult<ResultType>> onDone, Dispatcher asyncDispatcherHint = null)
		{
			// With a dispatcher, the callback is queued with BeginInvoke instead of running on the
			// worker thread, and any exception it throws is dropped.
			if (asyncDispatcherHint != null)
			{
				var del = onDone;
				onDone = x =>
					{
						asyncDispatcherHint.BeginInvoke(new System.Action(() =>
						{
							try
							{
								del(x);
							}
							catch { } //This may have raced with the class destruction, so we can just ignore this
						}));
					};

			}
			var subscription = _AsyncCallbacks.Subscribe(onDone);
			// A null subscription means Complete has already run. Result was set just before that,
			// so _Result has a value to pass straight to the callback.
			if (subscription == null)
				onDone(_Result.Value);

			return subscription;
		}

		void ThreadProc()
		{
			TaskResult<ResultType> result;

			try
			{
				result = new TaskResult<ResultType>(_Work(this));
			}
			catch (Exception ex)
			{
				result = new TaskResult<ResultType>(ex);
			}

			// IsRunning is cleared and Result is set before the callbacks run, so a callback that
			// reads them sees the finished state.
			try { IsRunning = false; } catch { }
			try { Result = result; } catch { }

			// Complete closes the registry, so any RegisterCompletion call after this point takes
			// the immediate-invoke path instead of waiting.
			foreach (var cb in _AsyncCallbacks.Complete())
				try { cb?.Invoke(result); } catch { }
		}

		public bool IsCancelled => _IsCancelled != 0;

		/// <summary>
		/// Passing no progress switches the task to Indefinite mode and leaves the previous
		/// Progress value untouched.
		/// </summary>
		public void SetStatus(string status, double? progress = null)
		{
			StatusText = status;
			if (progress != null)
			{
				ProgressMode = TaskProgressMode.Definite;
				Progress = progress.Value;
			}
			else
				ProgressMode = TaskProgressMode.Indefinite;
		}

		public void ThrowIfCancelled()
		{
			if (IsCancelled)
				throw new OperationCanceledException();
		}

		public void RegisterCancelCallback(System.Action ev)
		{
			// If Cancel has already run, the callback is invoked immediately on the caller's
			// thread.
			if (_CancellationCallbacks.Subscribe(ev) == null)
				ev();
		}

		public void ReportStatus(string text, StatusDetails details = null)
		{
			// Status goes to the owner given at creation, if there is one; this task's own
			// StatusText is not changed.
			_Context?.ReportStatus(text, details);
		}

		public void Start()
		{
			_Thread.Start();
		}

		System.IDisposable ITaskWithProgress.WhenDone(Action<TaskResult<object>> onDone, Dispatcher asyncDispatcherHint)
		{
			// Adapts the typed result into a TaskResult<object> with the same value and error.
			return RegisterCompletion(x => onDone(new TaskResult<object>() { Value = x.Value, Error = x.Error }), asyncDispatcherHint);
		}

		public void Cancel()
		{
			// Interlocked.Exchange lets only the first Cancel run the callbacks, even when several
			// threads call it at once.
			if (Interlocked.Exchange(ref _IsCancelled, 1) != 0)
				return;
			foreach (var cb in _CancellationCallbacks.Complete())
				cb?.Invoke();
		}

	}
}
