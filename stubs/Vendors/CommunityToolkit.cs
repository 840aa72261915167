// Stands in for CommunityToolkit.Maui: the builder hook, Toast, EventToCommandBehavior and
// ItemTappedEventArgsConverter (DrawingView: CommunityToolkitDrawingView.cs).
using System.Globalization;
using System.Reflection;
using System.Windows.Input;
using CommunityToolkit.Maui.Core;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Behaviors")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Converters")]

namespace CommunityToolkit.Maui
{
	public class Options
	{
	}

	public static class AppBuilderExtensions
	{
		/// <summary>
		/// Only runs the options callback and returns the builder; the toolkit's method also
		/// registers its handlers and services.
		/// </summary>
		public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder, Action<Options> options = null)
		{
			options?.Invoke(new Options());
			return builder;
		}
	}
}

namespace CommunityToolkit.Maui.Core
{
	public enum ToastDuration
	{
		Short,
		Long,
	}

	public interface IToast
	{
		Task Show(CancellationToken token = default);
	}
}

namespace CommunityToolkit.Maui.Alerts
{
	public class Toast : IToast
	{
		string _text;

		/// <summary>
		/// Duration and text size are ignored here, and Show only reports the text instead of
		/// showing a platform toast.
		/// </summary>
		public static IToast Make(string message, ToastDuration duration = ToastDuration.Short, double textSize = 14) => new Toast { _text = message };

		public Task Show(CancellationToken token = default)
		{
			StandIn.Phone.Say($"Toast: {_text}");
			return Task.CompletedTask;
		}
	}
}

namespace CommunityToolkit.Maui.Behaviors
{
	/// <summary>Runs Command when the attached element raises the event named EventName; the command parameter is
	/// the event args, converted by EventArgsConverter when one is set. Takes the element's binding context.</summary>
	public class EventToCommandBehavior : Behavior<VisualElement>
	{
		public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(EventToCommandBehavior));

		VisualElement _element;
		EventInfo _event;
		Delegate _handler;

		public string EventName { get; set; }

		public ICommand Command
		{
			get => (ICommand)GetValue(CommandProperty);
			set => SetValue(CommandProperty, value);
		}

		public IValueConverter EventArgsConverter { get; set; }

		protected override void OnAttachedTo(VisualElement bindable)
		{
			base.OnAttachedTo(bindable);
			_element = bindable;
			BindingContext = bindable.BindingContext;
			bindable.BindingContextChanged += OnElementBindingContextChanged;

			_event = bindable.GetType().GetRuntimeEvent(EventName) ?? throw new ArgumentException($"{nameof(EventToCommandBehavior)}: no event '{EventName}' on {bindable.GetType().Name}");
			_handler = Delegate.CreateDelegate(_event.EventHandlerType, this, typeof(EventToCommandBehavior).GetMethod(nameof(OnEventRaised), BindingFlags.Instance | BindingFlags.NonPublic));
			_event.AddEventHandler(bindable, _handler);
		}

		protected override void OnDetachingFrom(VisualElement bindable)
		{
			_event?.RemoveEventHandler(bindable, _handler);
			bindable.BindingContextChanged -= OnElementBindingContextChanged;
			_element = null;
			base.OnDetachingFrom(bindable);
		}

		void OnElementBindingContextChanged(object sender, EventArgs e) => BindingContext = _element?.BindingContext;

		void OnEventRaised(object sender, EventArgs eventArgs)
		{
			var parameter = EventArgsConverter?.Convert(eventArgs, typeof(object), null, CultureInfo.CurrentUICulture) ?? eventArgs;
			if (Command?.CanExecute(parameter) == true)
				Command.Execute(parameter);
		}
	}
}

namespace CommunityToolkit.Maui.Converters
{
	public class ItemTappedEventArgsConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => (value as ItemTappedEventArgs)?.Item;

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
	}
}
