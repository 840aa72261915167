// Stands in for the carrier's server: runs it on 127.0.0.1 until Ctrl+C or SIGTERM.
// Settings: --port N (default 5080, 0 = any free port), --seed FILE (default: the built-in seed.json).
using System.Runtime.InteropServices;
using WelveRio.Server;

var port = 5080;
string seed = null;
for (var i = 0; i + 1 < args.Length; i += 2)
{
	if (args[i] == "--port") port = int.Parse(args[i + 1]);
	else if (args[i] == "--seed") seed = args[i + 1];
	else throw new ArgumentException($"Unknown setting {args[i]} (use --port N, --seed FILE)");
}

await using var host = await ServerHost.StartAsync(port, seed);
Console.WriteLine($"WelveRio stand-in server: device API {host.BaseAddress}, ERP API {host.ErpAddress}");
Console.WriteLine($"Setup link:    {host.SetupLink}");
Console.WriteLine($"Setup payload: {host.SetupPayload}");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
	e.Cancel = true;
	stop.TrySetResult();
};
using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c =>
{
	c.Cancel = true;
	stop.TrySetResult();
});
await stop.Task;
