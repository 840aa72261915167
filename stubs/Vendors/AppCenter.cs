// Stands in for Microsoft.AppCenter and Microsoft.AppCenter.Crashes: tracked errors are written to the
// error output and reported by the phone.
namespace Microsoft.AppCenter
{
	public static class AppCenter
	{
		public static void Start(string appSecret, params Type[] services) =>
			StandIn.Phone.Say($"AppCenter started: {string.Join(", ", services.Select(s => s.Name))}");
	}
}

namespace Microsoft.AppCenter.Crashes
{
	public class Crashes
	{
		public static void TrackError(Exception exception, IDictionary<string, string> extraInfo = null)
		{
			var extra = extraInfo == null ? "" : " [" + string.Join(", ", extraInfo.Select(e => $"{e.Key}={e.Value}")) + "]";
			Console.Error.WriteLine($"TrackError{extra}: {exception}");
			StandIn.Phone.Say($"Error tracked: {exception?.GetType().Name}: {exception?.Message}");
		}
	}
}
