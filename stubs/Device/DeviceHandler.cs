// Stands in for MAUI's Android handlers of the application, the window, the pages and web views: the platform
// side that connects them (so alerts, animations, page events and navigation run as on a phone) and finishes
// what MAUI asks of it (stack navigation, web page loads, JavaScript).
using Microsoft.Maui.Handlers;

namespace WelveRio.Device;

sealed class DeviceHandler : IViewHandler, IWindowHandler
{
	// Called when a page container changes what it shows, so new pages get their handlers.
	public static Action Changed;
	public static Action<string> Say;

	public IElement VirtualView { get; private set; }
	public IMauiContext MauiContext { get; private set; }
	public object PlatformView { get; } = new();
	public bool HasContainer { get; set; }
	public object ContainerView => null;
	IView IViewHandler.VirtualView => VirtualView as IView;
	IWindow IWindowHandler.VirtualView => VirtualView as IWindow;

	// Gives the element (and, for a web view, loads its page) a handler unless it has one.
	public static bool Attach(Element element, IMauiContext context)
	{
		if (element.Handler != null)
			return false;
		var handler = new DeviceHandler();
		handler.SetMauiContext(context);
		element.Handler = handler;
		if (element is WebView webView)
			handler.UpdateValue(nameof(WebView.Source));
		return true;
	}

	public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;

	public void SetVirtualView(IElement view) => VirtualView = view;

	public void UpdateValue(string property)
	{
		if (VirtualView is WebView webView && property == nameof(WebView.Source) && webView.Source is not (null or HtmlWebViewSource { Html: null or "" }))
		{
			var url = webView.Source is UrlWebViewSource u ? u.Url : "about:blank";
			webView.Dispatcher.Dispatch(() => ((IWebViewController)webView).SendNavigated(
				new WebNavigatedEventArgs(WebNavigationEvent.NewPage, webView.Source, url, WebNavigationResult.Success)));
		}
		else if (VirtualView is Window or Page)
			Changed?.Invoke();
	}

	public void Invoke(string command, object args = null)
	{
		switch (args)
		{
			case NavigationRequest request when VirtualView is IStackNavigation stack:
				((Element)VirtualView).Dispatcher.Dispatch(() =>
				{
					stack.NavigationFinished(request.NavigationStack);
					Changed?.Invoke();
				});
				break;
			case EvaluateJavaScriptAsyncRequest script:
				Say?.Invoke("WebView: " + script.Script);
				script.SetResult("null");
				break;
		}
	}

	public void DisconnectHandler() => VirtualView = null;

	public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;

	public void PlatformArrange(Rect frame) { }
}
