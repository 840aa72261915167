// Stands in for Android's main looper as MAUI's dispatcher sees it: one UI thread with a queue, delayed
// posts and timers, installed with DispatcherProvider.SetCurrent, plus the idle test the device waits on.
// Its clock is the real one plus the time let pass by Advance (the device's `wait`).
using System.Diagnostics;
using Microsoft.Maui.Dispatching;

namespace WelveRio.Device;

sealed class UiThread : IDispatcher, IDispatcherProvider
{
	readonly object _lock = new();
	readonly Queue<Action> _queue = new();
	readonly PriorityQueue<Action, (DateTime, long)> _timers = new();
	readonly Thread _thread;
	long _seq;
	bool _running;
	DateTime _lastBusy = DateTime.UtcNow;
	TimeSpan _passed;
	readonly int _hostPoolThreads;
	static int _httpInFlight;

	public event Action<Exception> Crashed;

	public UiThread()
	{
		_hostPoolThreads = PoolThreadsWorking();
		_thread = new Thread(Loop) { IsBackground = true, Name = "main" };
		_thread.Start();
		DiagnosticListener.AllListeners.Subscribe(new HttpWatch());
	}

	// The loop's clock; read and moved under _lock.
	DateTime Now => DateTime.UtcNow + _passed;

	public bool IsDispatchRequired => Thread.CurrentThread != _thread;

	public bool Dispatch(Action action)
	{
		lock (_lock) { _queue.Enqueue(action); Monitor.Pulse(_lock); }
		return true;
	}

	public bool DispatchDelayed(TimeSpan delay, Action action)
	{
		lock (_lock) { _timers.Enqueue(action, (Now + delay, _seq++)); Monitor.Pulse(_lock); }
		return true;
	}

	public IDispatcherTimer CreateTimer() => new Timer(this);

	IDispatcher IDispatcherProvider.GetForCurrentThread() => IsDispatchRequired ? null : this;

	// Runs the function on the UI thread and waits for its result (directly when already there).
	public T Invoke<T>(Func<T> func)
	{
		if (!IsDispatchRequired)
			return func();
		var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
		Dispatch(() => { try { done.SetResult(func()); } catch (Exception ex) { done.SetException(ex); } });
		return done.Task.GetAwaiter().GetResult();
	}

	public void Invoke(Action action) => Invoke(() => { action(); return 0; });

	// Idle: nothing queued or running on the UI thread, no timer due soon, no thread-pool work queued or running and no
	// HTTP request in flight, for the whole settle time (or until max has passed).
	public void WaitIdle(TimeSpan settle, TimeSpan max)
	{
		var end = DateTime.UtcNow + max;
		while (DateTime.UtcNow < end)
		{
			bool busy;
			lock (_lock)
			{
				busy = _running || _queue.Count > 0 || Volatile.Read(ref _httpInFlight) > 0 || ThreadPool.PendingWorkItemCount > 0 || PoolThreadsWorking() > 0
					|| (_timers.TryPeek(out _, out var due) && due.Item1 < Now + settle);
				if (busy)
					_lastBusy = DateTime.UtcNow;
			}
			if (!busy && DateTime.UtcNow - _lastBusy >= settle)
				return;
			Thread.Sleep(20);
		}
	}

	// Lets the span pass at once: each timer or delayed post due in it runs in turn, followed by the wait given.
	public void Advance(TimeSpan span, Action waitIdle)
	{
		DateTime end;
		lock (_lock)
			end = Now + span;
		while (true)
		{
			lock (_lock)
			{
				bool due = _timers.TryPeek(out _, out var next) && next.Item1 <= end;
				var to = due ? next.Item1 : end;
				if (to > Now)
					_passed += to - Now;
				Monitor.Pulse(_lock);
				if (!due)
					return;
			}
			waitIdle();
		}
	}

	// Thread-pool threads running work now, less the one waiting here and those the host kept busy before the app.
	int PoolThreadsWorking()
	{
		ThreadPool.GetMaxThreads(out var max, out _);
		ThreadPool.GetAvailableThreads(out var available, out _);
		return max - available - (Thread.CurrentThread.IsThreadPoolThread ? 1 : 0) - _hostPoolThreads;
	}

	void Loop()
	{
		SynchronizationContext.SetSynchronizationContext(new Context(this));
		while (true)
		{
			Action action;
			lock (_lock)
			{
				_running = false;
				while (true)
				{
					if (_timers.TryPeek(out var timed, out var due) && due.Item1 <= Now)
					{
						_timers.Dequeue();
						action = timed;
						break;
					}
					if (_queue.TryDequeue(out action))
						break;
					var wait = _timers.TryPeek(out _, out due) ? due.Item1 - Now : Timeout.InfiniteTimeSpan;
					Monitor.Wait(_lock, wait < TimeSpan.Zero ? TimeSpan.Zero : wait);
				}
				_running = true;
				_lastBusy = DateTime.UtcNow;
			}
			try { action(); }
			catch (Exception ex) { Crashed?.Invoke(ex); }
		}
	}

	sealed class Context(UiThread ui) : SynchronizationContext
	{
		public override void Post(SendOrPostCallback d, object state) => ui.Dispatch(() => d(state));
		public override void Send(SendOrPostCallback d, object state) => ui.Invoke(() => d(state));
		public override SynchronizationContext CreateCopy() => this;
	}

	sealed class Timer(UiThread ui) : IDispatcherTimer
	{
		long _generation;
		public TimeSpan Interval { get; set; }
		public bool IsRepeating { get; set; } = true;
		public bool IsRunning { get; private set; }
		public event EventHandler Tick;

		public void Start()
		{
			IsRunning = true;
			Schedule(Interlocked.Increment(ref _generation));
		}

		public void Stop()
		{
			IsRunning = false;
			Interlocked.Increment(ref _generation);
		}

		void Schedule(long generation) => ui.DispatchDelayed(Interval, () =>
		{
			if (generation != Interlocked.Read(ref _generation))
				return;
			if (!IsRepeating)
				IsRunning = false;
			Tick?.Invoke(this, EventArgs.Empty);
			if (IsRunning && IsRepeating && generation == Interlocked.Read(ref _generation))
				Schedule(generation);
		});
	}

	// Counts HttpClient requests between their "Request" and "Response" diagnostics events.
	sealed class HttpWatch : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
	{
		public void OnNext(DiagnosticListener listener)
		{
			if (listener.Name == "HttpHandlerDiagnosticListener")
				listener.Subscribe(this, name => name is "System.Net.Http.Request" or "System.Net.Http.Response");
		}

		public void OnNext(KeyValuePair<string, object> e)
		{
			if (e.Key == "System.Net.Http.Request")
				Interlocked.Increment(ref _httpInFlight);
			else if (e.Key == "System.Net.Http.Response")
				Interlocked.Decrement(ref _httpInFlight);
		}

		public void OnCompleted() { }
		public void OnError(Exception error) { }
	}
}
