// The console device's entry: boots the app on a DeviceHost, then reads commands from standard input (a file
// can be piped in) and prints what the phone reported and the screen after each change.
using System.Collections.Concurrent;
using WelveRio.Device;

var options = new DeviceOptions();
for (int i = 0; i < args.Length; i++)
{
	switch (args[i])
	{
		case "--data":
			options.DataFolder = args[++i];
			break;
		case "--scanner":
			options.Scanner = args[++i];
			break;
		case "--deny":
			options.DeniedPermissions = args[++i].Split(',', StringSplitOptions.RemoveEmptyEntries);
			break;
		case "--offline":
			options.NetworkOn = false;
			break;
		default:
			Console.Error.WriteLine("usage: Device [--data DIR] [--scanner none|honeywell|zebra|urovo] [--deny Permission,...] [--offline]");
			return 2;
	}
}
if (options.Scanner is not ("none" or "honeywell" or "zebra" or "urovo"))
{
	Console.Error.WriteLine("--scanner none|honeywell|zebra|urovo");
	return 2;
}

var host = DeviceHost.Boot(options);
string shown = host.Screen();
Print(shown);

var input = new BlockingCollection<string>();
new Thread(() =>
{
	string line;
	while ((line = Console.In.ReadLine()) != null)
		input.Add(line);
	input.CompleteAdding();
}) { IsBackground = true }.Start();

while (!input.IsCompleted)
{
	// Between commands the phone may change by itself (timers, pushes, replies): show that too.
	if (!input.TryTake(out var command, 500))
	{
		var reports = host.TakeReports();
		var now = host.Screen();
		if (now != shown || reports.Count > 0)
			Print(shown = now, reports);
		continue;
	}
	command = command.Trim();
	if (command == "" || command.StartsWith('#'))
		continue;
	Console.WriteLine("> " + command);
	try
	{
		shown = host.Execute(command);
		Print(shown);
	}
	catch (DeviceException ex)
	{
		Print("! " + ex.Message);
	}
	if (command == "quit")
		break;
}
return 0;

void Print(string screen, List<string> reports = null)
{
	foreach (var line in reports ?? host.TakeReports())
		Console.WriteLine("» " + line);
	Console.WriteLine(screen);
	Console.WriteLine();
}
