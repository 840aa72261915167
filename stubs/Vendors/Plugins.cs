// Stands in for Plugin.LocalNotification (the builder hook) and Plugin.Maui.Audio (the player reports what it
// plays; it does not decode sound).
namespace Plugin.LocalNotification
{
	public interface ILocalNotificationBuilder
	{
	}

	public static class LocalNotificationExtensions
	{
		/// <summary>
		/// Returns the builder unchanged and never calls configureDelegate, unlike the plugin,
		/// which registers its notification services.
		/// </summary>
		public static MauiAppBuilder UseLocalNotification(this MauiAppBuilder builder, Action<ILocalNotificationBuilder> configureDelegate = null) => builder;
	}
}

namespace Plugin.Maui.Audio
{
	public class AudioPlayerOptions
	{
	}

	public interface IAudioPlayer : IDisposable
	{
		void Play();
	}

	public interface IAudioManager
	{
		IAudioPlayer CreatePlayer(Stream audioStream, AudioPlayerOptions options = default);
	}

	public class AudioManager : IAudioManager
	{
		public static IAudioManager Current { get; } = new AudioManager();

		public IAudioPlayer CreatePlayer(Stream audioStream, AudioPlayerOptions options = default) => new AudioPlayer(audioStream);

		sealed class AudioPlayer : IAudioPlayer
		{
			readonly Stream _stream;

			public AudioPlayer(Stream stream) { _stream = stream; }

			public void Play()
			{
				var name = _stream is FileStream file ? Path.GetFileName(file.Name) : "stream";
				var length = _stream.CanSeek ? $"{_stream.Length} bytes" : "unknown length";
				StandIn.Phone.Say($"Sound played: {name} ({length})");
			}

			public void Dispose() => _stream.Dispose();
		}
	}
}
