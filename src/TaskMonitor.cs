namespace WelveRio;

/// <summary>
/// Runs a short UI action on the dispatcher after a delay, e.g. focusing an entry once the page shows.
/// </summary>
public class TaskMonitor
{
	public static TaskMonitor Default { get; } = new TaskMonitor();

	public void MonitorTask(Func<bool> action, int delay)
	{
		var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.GetForCurrentThread();
		dispatcher?.DispatchDelayed(TimeSpan.FromMilliseconds(delay), () => action());
	}
}
