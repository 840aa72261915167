// Stands in for MAUI's Android alert dialogs: the keyed services "Microsoft.Maui.Controls.DisplayAlert",
// "...DisplayActionSheet" and "...DisplayPrompt" that MAUI 10 resolves from the window's MauiContext services.
// An open dialog stays on screen until the device's `answer` resolves it. The same services give the phone's
// animation setting: animations off (each one jumps to its end, as with Android's "Remove animations").
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Controls.Internals;

namespace WelveRio.Device;

sealed class Dialog
{
	public string Title, Message, Cancel, Destruction;
	public string[] Buttons;
	public bool IsPrompt;
	public Func<string, bool> Answer;

	public string Text()
	{
		var lines = new List<string> { $"+-- {Title} --" };
		if (!string.IsNullOrEmpty(Message))
			lines.Add("| " + Message.Replace("\n", "\n| "));
		if (IsPrompt)
			lines.Add("| (prompt: answer TEXT, or answer " + Cancel + ")");
		lines.Add("| " + string.Join(" ", Buttons.Where(b => b != null).Select(b => $"[{b}]")));
		return string.Join("\n", lines);
	}
}

// The application's and window's services: the app's own, plus the three dialog presenters and the animations.
sealed class DeviceServices(IServiceProvider app, List<Dialog> open) : IServiceProvider, IKeyedServiceProvider
{
	readonly AnimationManager _animations = new(new AnimationsOff());

	public object GetService(Type serviceType) => serviceType == typeof(IAnimationManager) ? _animations : app.GetService(serviceType);

	public object GetKeyedService(Type serviceType, object serviceKey) => serviceKey switch
	{
		"Microsoft.Maui.Controls.DisplayAlert" => new Func<Page, AlertArguments, Task<bool>>(Alert),
		"Microsoft.Maui.Controls.DisplayActionSheet" => new Func<Page, ActionSheetArguments, Task<string>>(Sheet),
		"Microsoft.Maui.Controls.DisplayPrompt" => new Func<Page, PromptArguments, Task<string>>(Prompt),
		_ => (app as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey),
	};

	public object GetRequiredKeyedService(Type serviceType, object serviceKey) =>
		GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} keyed {serviceKey}");

	Task<bool> Alert(Page page, AlertArguments a) => Show(new Dialog { Title = a.Title, Message = a.Message, Buttons = [a.Accept, a.Cancel], Cancel = a.Cancel }, text =>
	{
		if (!Same(text, a.Accept) && !Same(text, a.Cancel))
			return false;
		a.SetResult(Same(text, a.Accept));
		return true;
	}, a.Result.Task);

	Task<string> Sheet(Page page, ActionSheetArguments a) => Show(new Dialog { Title = a.Title, Buttons = [.. a.Buttons, a.Destruction, a.Cancel], Cancel = a.Cancel, Destruction = a.Destruction }, text =>
	{
		var button = a.Buttons.Append(a.Destruction).Append(a.Cancel).FirstOrDefault(b => Same(text, b));
		if (button != null)
			a.SetResult(button);
		return button != null;
	}, a.Result.Task);

	Task<string> Prompt(Page page, PromptArguments a) => Show(new Dialog { Title = a.Title, Message = a.Message, Buttons = [a.Accept, a.Cancel], Cancel = a.Cancel, IsPrompt = true }, text =>
	{
		a.SetResult(Same(text, a.Cancel) ? null : text);
		return true;
	}, a.Result.Task);

	Task<T> Show<T>(Dialog dialog, Func<string, bool> answer, Task<T> result)
	{
		dialog.Answer = answer;
		lock (open)
			open.Add(dialog);
		result.ContinueWith(_ => { lock (open) open.Remove(dialog); }, TaskContinuationOptions.ExecuteSynchronously);
		return result;
	}

	static bool Same(string a, string b) => b != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}

sealed class AnimationsOff : ITicker
{
	public bool IsRunning => false;
	public bool SystemEnabled => false;
	public int MaxFps { get; set; } = 60;
	public Action Fire { get; set; }
	public void Start() { }
	public void Stop() { }
}
