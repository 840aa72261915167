// Test harness: the carrier's server stand-in in-process on 127.0.0.1 port 0, and the app booted by the device
// stand-in's host code, joined as the README's start commands join them (set up through the server's link).
using System.Text.RegularExpressions;
using WelveRio.Device;
using WelveRio.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelveRio.Tests;

public sealed class Phone : IAsyncDisposable
{
	public ServerHost Server { get; private set; }
	public DeviceHost Device { get; private set; }
	public string Screen { get; private set; }

	/// <summary>A fresh server and a fresh install; set up through the server's link unless told not to.</summary>
	public static async Task<Phone> StartAsync(bool setUp = true, DeviceOptions options = null)
	{
		var phone = new Phone { Server = await ServerHost.StartAsync(0) };
		phone.Device = DeviceHost.Boot(options ?? new DeviceOptions());
		phone.Screen = phone.Device.Screen();
		if (setUp)
		{
			phone.Answer("OK");
			phone.Do("link " + phone.Server.SetupLink);
			phone.Answer("Yes");
		}
		return phone;
	}

	public string Do(string command) => Screen = Device.Execute(command);

	public string Answer(string button) => Do("answer " + button);

	/// <summary>The number of the first element whose line holds the text (waiting a while for it to show).</summary>
	public int Find(string text)
	{
		Match element = null;
		WaitFor(() => (element = Regex.Matches(Screen, @"^\s*\[(\d+)\] (.*)$", RegexOptions.Multiline).FirstOrDefault(m => m.Groups[2].Value.Contains(text))) != null);
		Assert.True(element != null, $"\"{text}\" is not on screen:\n{Screen}");
		return int.Parse(element.Groups[1].Value);
	}

	// The app may still be busy in the background when the device has settled: the screen is read again for a while.
	bool WaitFor(Func<bool> shown)
	{
		for (var until = DateTime.Now.AddSeconds(10); !shown() && DateTime.Now < until; Thread.Sleep(100))
			Screen = Device.Screen();
		return shown();
	}

	public string Tap(string text) => Do($"tap {Find(text)}");

	/// <summary>Types into the entry with that placeholder (then its Completed runs).</summary>
	public string Type(string placeholder, string text) => Do($"type {Find($"[{placeholder}]")} {text}");

	/// <summary>What the server has received so far.</summary>
	public List<RequestLog> Requests()
	{
		lock (Server.State.Sync)
			return Server.State.Requests.ToList();
	}

	public void Shows(string text) => Assert.True(WaitFor(() => Screen.Contains(text)), $"\"{text}\" is not on screen:\n{Screen}");

	/// <summary>Driver code and PIN of the seed (stubs/Server/seed.json); the PIN's Return logs in.</summary>
	public void LogIn(string code, string pin)
	{
		Type("Code", code);
		Type("Pin", pin);
	}

	/// <summary>Alex Local (1001), or another local driver, into fleet T101 through the start-of-shift steps, to My PUD with the jobs acknowledged.</summary>
	public void LogInLocal(string code = "1001", string pin = "1111")
	{
		LogIn(code, pin);
		Type("Fleet Code or Vehicle Rego", "T101");
		Tap("Tyres OK");
		Tap("tap area");
		Tap("button Accept");
		Tap("button Accept");
		Answer("No");
		Tap("button Acknowledge");
		Shows("== My PUD ==");
	}

	public async ValueTask DisposeAsync()
	{
		// The app finishes what it started before it is closed, so nothing of it runs on in the next test's app.
		Device?.WaitIdle();
		Device?.Execute("quit");
		Device?.WaitIdle();
		await Server.DisposeAsync();
	}
}
