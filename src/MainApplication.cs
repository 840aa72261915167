/*
 * Android application class that hosts the MAUI app and listens to activity lifecycle events.
 * OnCreate registers it for lifecycle callbacks, starts AppCenter crash reporting and hooks three
 * unhandled-exception events. When an activity pauses, it turns off the hardware scanner on a
 * scanning page and tells App the app entered the background. When an activity resumes, it marks
 * App active, resumes the display queue and turns the scanner back on. OnTerminate stops the REST
 * message queue listener and unregisters the callbacks.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Firebase.Messaging;
using WelveRio.MessageQueue;
using WelveRio.Misc;
using WelveRio.Views;
using Obdero.Client.Infrastructure.Extensions;
using VELVATRO.DTO;
using VELVATRO.DTO.PushPayload;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Crashes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;

namespace WelveRio
{
    [Application(Debuggable = false)] 
    public class MainApplication : MauiApplication, Android.App.Application.IActivityLifecycleCallbacks
    {
        /// <summary>
        /// A get-only static property can be assigned only by a static constructor of this class.
        /// </summary>
        public static MainApplication Instance { get; }
        private readonly string _vsAppCenterKeyAndroid = "YOUR_APPCENTER_ANDROID_KEY";

        /// <summary>
        /// The Android runtime uses this constructor to wrap the Java application object it
        /// creates.
        /// </summary>
        public MainApplication(IntPtr handle, Android.Runtime.JniHandleOwnership ownership)
            : base(handle, ownership) { }

        protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();

        public override void OnCreate()
        {
            base.OnCreate();
            // Registering here makes the Activity* methods below run for every activity in the
            // process.
            RegisterActivityLifecycleCallbacks(this);

            // Initialize MS AppCenter features
            AppCenter.Start(_vsAppCenterKeyAndroid, typeof(Microsoft.AppCenter.Crashes.Crashes));

            // Add some crash handlers so installation-wide crashes are also logged by app center
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
            TaskScheduler.UnobservedTaskException += TaskSchedulerOnUnobservedTaskException;
            // None of these three handlers marks the exception as handled; each only reads it.
            Android.Runtime.AndroidEnvironment.UnhandledExceptionRaiser += AndroidEnvironmentOnUnhandledException;
        }

        private void AndroidEnvironmentOnUnhandledException(object sender, Android.Runtime.RaiseThrowableEventArgs args)
        {
            // added just so that breakpoints can be added on this exception type
            var _ = args.Exception;
        }
        private void TaskSchedulerOnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs args)
        {
            // added just so that breakpoints can be added on this exception type
            var _ = args.Exception;
        }
        private void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            // added just so that breakpoints can be added on this exception type
            var _ = (Exception) args.ExceptionObject;
        }


        public override void OnTerminate()
        {
            // The message queue stops listening before the callbacks are unregistered and the base
            // class shuts down.
            RestMessageQueue.Instance.StopListeningForMessages();
            UnregisterActivityLifecycleCallbacks(this);
            base.OnTerminate();
        }

        public void OnActivityCreated(Activity activity, Bundle savedInstanceState)
        {
        }
        public void OnActivityDestroyed(Activity activity)
        {
        }
        /// <summary>
        /// This is async void: Android does not wait for it, and an exception after the first await
        /// is not returned to the caller.
        /// </summary>
        public async void OnActivityPaused(Activity activity)
        {
            // The scanner is turned off before the app is marked as backgrounded.
            if (App.GetCurrentPage() is IScanningPage barcodeScannerPage)
                await HelperFunctions.DisableHardwareScannerAsync(barcodeScannerPage);

            await App.EnteredBackgroundAsync().ConfigureAwait(false);
        }
        public async void OnActivityResumed(Activity activity)
        {
            // ConfigureAwait(false) lets the lines after this continue on a thread-pool thread,
            // not the UI thread.
            await App.BecameActiveAsync().ConfigureAwait(false);
            DisplayQueue.Instance.ResumeQueue();

            // The scanner is turned back on only after the app is active and the display queue has
            // resumed.
            if (App.GetCurrentPage() is IScanningPage barcodeScannerPage)
                await barcodeScannerPage.EnableScannerAsync();
        }
        public void OnActivitySaveInstanceState(Activity activity, Bundle outState)
        {
        }
        public void OnActivityStarted(Activity activity)
        {
        }
        public void OnActivityStopped(Activity activity)
        {
        }
    }
}
