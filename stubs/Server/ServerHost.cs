// Stands in for the carrier's server: hosts the device API and the ERP API on 127.0.0.1 and routes
// each request through authentication, MSGID de-duplication and the in-memory state.
using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using VELVATRO.DTO;

namespace WelveRio.Server;

public static class Json
{
	/// <summary>The app's Newtonsoft defaults; dates are read and written as wall-clock times without offset.</summary>
	public static readonly JsonSerializerSettings Device = new() { DateTimeZoneHandling = DateTimeZoneHandling.Unspecified };

	/// <summary>The ERP client's shape: camelCase names, enums as numbers.</summary>
	public static readonly JsonSerializerSettings Erp = new() { ContractResolver = new CamelCasePropertyNamesContractResolver() };
}

public enum Auth { None, Secret, Session, Erp }

/// <summary>A handler's answer: a status and an optional JSON body.</summary>
public record Reply(int Status, object Body = null);

/// <summary>One request as a handler sees it: query, route values, body, and who is calling.</summary>
public class Call
{
	public HttpContext Http;
	public State S;
	public Session Session;
	public int ErpDriverId;
	public string Body;
	public bool Erp;
	private PUDMessageInfo _pud;

	public string Q(string name) => Http.Request.Query[name].ToString();
	public string R(string name) => Http.Request.RouteValues[name]?.ToString() ?? "";
	public int QI(string name) => Int(Q(name));
	public int RI(string name) => Int(R(name));
	public List<int> QIds(string name) => Q(name).Split(',').Select(Int).Where(i => i != 0).ToList();
	public T B<T>() => string.IsNullOrWhiteSpace(Body) ? default : JsonConvert.DeserializeObject<T>(Body, Erp ? Json.Erp : Json.Device);
	public PUDMessageInfo Pud => _pud ??= B<PUDMessageInfo>();

	/// <summary>The vehicle the call is about: the body's fleet (a commenced trip's, else the login's) or the session's.</summary>
	public int? FleetId => Pud?.FleetId > 0 ? Pud.FleetId : Session?.FleetId;

	public void Note(string kind, int? consignmentId, object data) => S.Note(kind, consignmentId, data, Session?.DriverId ?? ErpDriverId);

	public static int Int(string s) => int.TryParse(s?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
	public static int? Id(string s) => Int(s) > 0 ? Int(s) : null;
	public static DateTime Date(string s) => DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) ? v : DateTime.Now;
}

public sealed class ServerHost : IAsyncDisposable, IDisposable
{
	private readonly WebApplication _app;

	private ServerHost(WebApplication app, State state, string payload)
	{
		_app = app;
		State = state;
		SetupPayload = payload;
	}

	/// <summary>Everything the server holds; tests read it to see what the app sent. Lock State.Sync while the app may be calling.</summary>
	public State State { get; }
	/// <summary>http://127.0.0.1:&lt;port&gt;/</summary>
	public string BaseAddress => State.BaseUrl;
	public string ErpAddress => State.BaseUrl + "erp/";
	public int Port => new Uri(State.BaseUrl).Port;
	/// <summary>What a setup QR code holds.</summary>
	public string SetupPayload { get; }
	public string SetupLink => WelveRio.Server.SetupLink.Link(SetupPayload);

	/// <summary>Starts the server on 127.0.0.1 (port 0 = any free port) with seed.json, or the given seed file.</summary>
	public static async Task<ServerHost> StartAsync(int port = 0, string seedPath = null)
	{
		string seed;
		if (seedPath != null) seed = await File.ReadAllTextAsync(seedPath);
		else
		{
			using var reader = new StreamReader(typeof(ServerHost).Assembly.GetManifestResourceStream("seed.json"));
			seed = await reader.ReadToEndAsync();
		}
		var state = State.Load(seed);

		var builder = WebApplication.CreateSlimBuilder();
		builder.Logging.ClearProviders();
		builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
		var app = builder.Build();
		DeviceApi.Map(app, state);
		ErpApi.Map(app, state);
		MapAdmin(app, state);
		await app.StartAsync();

		var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
		state.BaseUrl = $"http://127.0.0.1:{new Uri(address).Port}/";
		return new ServerHost(app, state, WelveRio.Server.SetupLink.Payload(state.BaseUrl, state.Server.ClientSecret));
	}

	public Task StopAsync() => _app.StopAsync();

	public async ValueTask DisposeAsync()
	{
		await _app.StopAsync();
		await _app.DisposeAsync();
	}

	public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

	public static void Map(WebApplication app, State s, string method, string route, Auth auth, Func<Call, object> handler) =>
		app.MapMethods(route, new[] { method }, (RequestDelegate)(ctx => HandleAsync(ctx, s, auth, handler, route.StartsWith("erp/"), !route.StartsWith("_admin"))));

	private static async Task HandleAsync(HttpContext ctx, State s, Auth auth, Func<Call, object> handler, bool erp, bool log)
	{
		string body;
		using (var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8)) body = await reader.ReadToEndAsync();
		var msgId = ctx.Request.Headers["MSGID"].ToString();
		Reply reply;
		string json;
		lock (s.Sync)
		{
			var entry = new RequestLog(DateTime.Now, ctx.Request.Method, ctx.Request.Path + ctx.Request.QueryString, body, msgId);
			if (log) s.Requests.Add(entry);
			var call = new Call { Http = ctx, S = s, Body = body, Erp = erp };
			reply = Authorise(call, auth) ?? Run(call, handler, msgId);
			entry.Status = reply.Status;
			json = reply.Body == null ? null : JsonConvert.SerializeObject(reply.Body, erp ? Json.Erp : Json.Device);
		}
		ctx.Response.StatusCode = reply.Status;
		if (json != null)
		{
			ctx.Response.ContentType = "application/json; charset=utf-8";
			await ctx.Response.WriteAsync(json);
		}
	}

	/// <summary>Secret: Basic base64(client secret). Session: Basic base64("AccountID:Token"), kept after logout. Erp: Bearer token.</summary>
	private static Reply Authorise(Call c, Auth auth)
	{
		var header = c.Http.Request.Headers.Authorization.ToString();
		if (auth == Auth.Erp)
			return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && c.S.ErpTokens.TryGetValue(header[7..].Trim(), out c.ErpDriverId)
				? null : new Reply(401, new { errors = new[] { "Not authenticated" } });
		if (auth == Auth.None) return null;
		string text = null;
		if (header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
		{
			try { text = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())); }
			catch (FormatException) { }
		}
		if (auth == Auth.Secret)
			return string.IsNullOrEmpty(c.S.Server.ClientSecret) || text == c.S.Server.ClientSecret ? null : new Reply(401);
		c.Session = text == null ? null : c.S.SessionByToken(text);
		return c.Session == null ? new Reply(401) : null;
	}

	/// <summary>A queued message seen before (same device, same MSGID) is confirmed without being applied again.</summary>
	private static Reply Run(Call c, Func<Call, object> handler, string msgId)
	{
		var key = msgId.Length > 0 ? c.Session?.DeviceUniqueId + "/" + msgId : null;
		if (key != null && c.S.SeenMessageIds.Contains(key)) return new Reply(200);
		Reply reply;
		try
		{
			var result = handler(c);
			reply = result as Reply ?? new Reply(200, result);
		}
		catch (JsonException e)
		{
			reply = new Reply(400, c.Erp ? new { errors = new[] { e.Message } } : e.Message);
		}
		catch (Exception e)
		{
			reply = new Reply(500, c.Erp ? new { errors = new[] { e.Message } } : e.Message);
		}
		if (key != null && reply.Status < 500) c.S.SeenMessageIds.Add(key);
		return reply;
	}

	private record AdminMessage(int FleetId, string From, string Message, List<int> ConsignmentIds);

	/// <summary>Test hooks the app never calls.</summary>
	private static void MapAdmin(WebApplication app, State s)
	{
		void Admin(string method, string route, Func<Call, object> f) => Map(app, s, method, "_admin/" + route, Auth.None, f);
		Admin("GET", "state", c => s);
		Admin("POST", "messages", c => c.B<AdminMessage>() is { } m ? s.AddMessage(m.FleetId, m.From ?? "Despatch", m.Message, m.ConsignmentIds) : new Reply(400));
		Admin("POST", "allocations", c => s.Allocate(c.B<Allocation>()));
		Admin("POST", "unallocate", c => { s.Unallocate(c.QI("cid"), c.QI("fleetId")); return null; });
		Admin("POST", "runsheet-order", c => { s.ChangeRunsheetOrder(c.B<List<RunsheetOrder>>() ?? new()); return null; });
		Admin("POST", "manifests/{id}/complete", c => { s.CompleteManifest(c.RI("id")); return null; });
		Admin("POST", "devices/{id}/deregister", c => { s.Devices.ForEach(d => d.Deregistered |= d.MobilityDeviceId == c.RI("id")); return null; });
	}
}
