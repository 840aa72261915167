using WelveRio.ViewModels;
using Microsoft.AppCenter.Crashes;


namespace WelveRio.Misc;
public class DisplayQueue
{
    public static DisplayQueue? Instance { get; private set; }

    private readonly Queue<ContentPage> _queue = [];
    private readonly SemaphoreSlim _continue = new(0, 1);

    private bool _isRunning;
    private int _generation;

    private bool _isPaused;
    public bool IsPaused
    {
        get
        {
            lock (this)
            {
                return _isPaused;
            }
        }
    }

    public DisplayQueue()
    {
        Instance = this;
    }

    public void HandleDriverLogout()
    {
#if DEBUG
        HelperFunctions.ShowToast("DisplayQueue.HandleDriverLogout() called.");
#endif
        lock (this)
        {
            _isPaused = false;
            _isRunning = false;
            _queue.Clear();
        }
    }

    public void PauseQueue()
    {
        lock (this)
        {
            _isPaused = true;
        }
    }

    public void PauseIfPageIsQueued(ContentPage page)
    {
        lock (this)
        {
            if (!_isPaused && _queue.Contains(page))
            {
                _isPaused = true;
            }
        }
    }

    public void ResumeQueue()
    {
        lock (this)
        {
            Resume();
        }
    }

    public void ResumeQueueIfPageIsQueued(ContentPage page)
    {
        lock (this)
        {
            if (_isPaused && _queue.Contains(page))
            {
                Resume();
            }
        }
    }

    public void EnqueuePage(ContentPage page)
    {
        lock (this)
        {
            if (App.AppInBackground)
            {
                // The queue is supposed to be paused when the app is in the background.
                _isPaused = true;
            }
            _queue.Enqueue(page);
            StartQueue();
        }
    }

    public bool IsPageTypeEnqueued(MultiJobAcknowledgePage.PageType allocationType)
    {
        lock (this)
        {
            return _queue.Any(page => page.BindingContext 
                is MultiJobAcknowledgeViewModel viewModel
                && viewModel.PageType == allocationType);
        }
    }

    private void Resume() // MUST already have the lock!!!
    {
        if (_isPaused)
        {
            _isPaused = false;
            if (!_isRunning) StartQueue();
            else _continue.Release();
        }
    }
    private void StartQueue()
    {
        if (!_isRunning && !IsPaused)
        {
            // Run the queue processor in a background thread.
            _isRunning = true;
            _generation++;
            _ = Task.Run(ProcessQueueAsync);
        }
    }

    private async Task ProcessQueueAsync()
    {
        int generation;
        lock (this)
        {
            generation = _generation;
        }
        while (_isRunning)
        {
            ContentPage page;
            lock (this)
            {
                if (!_isRunning || generation != _generation || _queue.Count == 0 || _isPaused)
                {
                    break;
                }
                page = _queue.Peek();
            }
			await Application.Current.Dispatcher.DispatchAsync(async () => await DisplayPageAsync(page));
            lock (this)
            {
                if (generation == _generation && _queue.Count > 0 && _queue.Peek() == page)
                {
                    _queue.Dequeue();
                }
            }
		}
        lock (this)
        {
            if (generation == _generation)
            {
                _isRunning = false;
                if (_queue.Count == 0) _isPaused = false;
            }
        }
    }

    private async Task DisplayPageAsync(ContentPage page)
    {
        try
        {
            await App.NavigationPushModalAsync(page);
            // Waiting for the semaphore blocks this thread until the perform action releases the semaphore.
            await _continue.WaitAsync();
            
            await App.NavigationPopModalAsync();
            
        }
        catch (Java.Lang.IllegalStateException ilex)
        {
            var extra = HelperFunctions.CrashesExtra("DisplayQueue.Dispatch");
            extra.Add("Title",page.Title);
            if(page.BindingContext is MultiJobAcknowledgeViewModel viewModel)
            {
                extra.Add("PageType", viewModel.PageType.ToDisplayString());
            }
            Crashes.TrackError(ilex,extra);
            // PushAsync() just fails randomly.
            // So for now we leave the page on the stack, and the next one.
            // when the user selects the "OK" on the first page that
            // they couldn't see - we'll pop everything
        }
        catch (Exception ex)
        {
            Crashes.TrackError(ex, HelperFunctions.CrashesExtra("DisplayQueue.DisplayPageAsync"));
        }
    }
}
