/*
 * Drains an in-memory FIFO of RestMessage objects over HTTP, one background run at a time. Each
 * head message goes either to the ERP API service or through RestService. The status code or
 * exception then decides whether the message is confirmed, dropped, moved to the back or left in
 * place while the run stops. Callers fill the queue with Enqueue or EnqueueStoredMessages and then
 * call StartProcessing, which starts RunQueueAsync only when the network is connected, the base
 * URL is set up, no shutdown is pending and the queue holds messages. The queue is guarded by
 * _queueLock, while the running and shutdown flags use lock(this). State changes and confirmed
 * persisted messages are reported through the two events, and failures are reported to App Center
 * Crashes with device and message details.
 */
using System.Net;
using WelveRio.Misc;
using Obdero.Client.Infrastructure.Services.WelveRio;
using Microsoft.AppCenter.Crashes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Networking;

namespace WelveRio.MessageQueue
{
    public class HttpMessagePump
    {
        /// <summary>
        /// Upper length for message bodies copied into the Content property of error reports;
        /// longer JSON is cut to this many characters.
        /// </summary>
        private const int _APP_CENTER_PROPERTY_VALUE_MAX_LENGTH = 125;
        /// <summary>
        /// Set by Shutdown only while a run is active; RunQueueAsync checks it between messages and
        /// clears it when the run ends, so a stop request never blocks a later start.
        /// </summary>
        private bool _shutdown;
        /// <summary>
        /// Backing field for IsQueueRunning; true from the moment StartAsyncTask schedules a run
        /// until RunQueueAsync exits.
        /// </summary>
        private bool _isRunning;

        public delegate void HttpMessagePumpStatusChangedHandler(bool running, int pendingMessageCount);

        /// <summary>
        /// Raised every time IsQueueRunning is assigned, with the new state and the current
        /// in-memory count, while lock(this) is held.
        /// </summary>
        public event HttpMessagePumpStatusChangedHandler HttpMessagePumpStatusChanged;

        public delegate void HttpMessageSentHandler(int queueCount);

        /// <summary>
        /// Raised by ConfirmMessage only for persisted messages, with the number of messages still
        /// in memory.
        /// </summary>
        public event HttpMessageSentHandler HttpMessageSent;

        private readonly object _queueLock = new object();
        /// <summary>
        /// Messages wait here in send order; RunQueueAsync always works on the head and every
        /// removal takes the head, so the message being sent stays at the front until it is
        /// handled.
        /// </summary>
        private readonly Queue<RestMessage> _queue = new Queue<RestMessage>();
        private readonly Database _db;

        private readonly IWelveRioApiService _welveRioEnqueueService;
        private readonly IDevice _mauiDevice;

        /// <summary>
        /// The setter is called from StartAsyncTask while lock(this) is already held, which works
        /// because Monitor locks are re-entrant on the same thread.
        /// </summary>
        private bool IsQueueRunning
        {
            get
            {
                lock (this)
                {
                    return _isRunning;
                }
            }
            set
            {
                lock (this)
                {
                    _isRunning = value;

                    HttpMessagePumpStatusChanged?.Invoke(value, GetQueueCount());
                }
            }
        }

        private int GetQueueCount()
        {
            lock (_queueLock)
            {
                return _queue.Count;
            }
        }

        public bool IsQueueEmpty => GetQueueCount() == 0;

        /// <summary>
        /// Resolves the ERP enqueue service and the device from the container; GetRequiredService
        /// throws if either is not registered.
        /// </summary>
        public HttpMessagePump(IServiceProvider serviceProvider)
        {
            _welveRioEnqueueService = serviceProvider.GetRequiredService<IWelveRioApiService>();
            _mauiDevice = serviceProvider.GetRequiredService<IDevice>();

            _db = Database.Instance;
        }

        /// <summary>
        /// Only flags a stop when a run is active, so calling it while idle has no effect; the run
        /// ends after its current message, not at once.
        /// </summary>
        public void Shutdown()
        {
            lock (this)
            {
                if (_isRunning)
                {
                    _shutdown = true;
                }
            }
        }

        public void StartProcessing(bool delayStart = false)
        {
            // Every condition must hold; otherwise nothing starts and the messages stay queued
            // until a later call.
            if (Connectivity.Current.NetworkAccess.IsNetworkConnected() && Database.Instance.IsBaseURLSetup && !_shutdown && !IsQueueEmpty)
            {
                StartAsyncTask(delayStart);
            }
        }

        /// <summary>
        /// Appends after anything already queued, without checking for duplicates, and does not
        /// start processing.
        /// </summary>
        public void EnqueueStoredMessages(List<RestMessage> messages)
        {
            lock (_queueLock)
            {
                foreach (var msg in messages)
                {
                    _queue.Enqueue(msg);
                }
            }
        }

        /// <summary>
        /// Returns the queue length after the append; a null message is ignored but the count is
        /// still returned.
        /// </summary>
        public int Enqueue(RestMessage message)
        {
            lock (_queueLock)
            {
                if (message != null)
                {
                    _queue.Enqueue(message);
                }
                return _queue.Count;
            }
        }

        private void StartAsyncTask(bool delayStart)
        {
            lock (this)
            {
                // The check and the flag set happen under one lock, so two concurrent callers
                // cannot both start a run, and the flag is set before Task.Run so later callers
                // see it at once.
                if (!IsQueueRunning)
                {
                    IsQueueRunning = true;
                    // The run is a thread-pool task that nobody awaits, so the caller returns
                    // immediately; with delayStart it waits one second before the first message.
                    Task.Run(async () =>
                    {
                        if (delayStart)
                        {
                            await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
                        }
                        await RunQueueAsync().ConfigureAwait(false);
                    });
                }
            }
        }

        /// <summary>
        /// The report's BaseUrl is the ERP URL or the base URL depending on where the message was
        /// going.
        /// </summary>
        private void HandleGeneralException(Exception ex, RestMessage message)
        {
            bool isConnected = Connectivity.Current.NetworkAccess.IsNetworkConnected();

            Crashes.TrackError(ex, new Dictionary<string, string>
            {
                { "When", DateTime.Now.ToString("dd/MM HH:mm:ss") },
                { "Where", "HTTP Message Pump - SendAsync [General Exception]" },
                { "BaseUrl", message.SendToErpApi ? Database.Instance.ErpUrl : Database.Instance.BaseUrl },
                { "Topic", message.Topic },
                { "IsNetworkConnected", isConnected ? "True" : "False" },
                { "DeviceID", _db != null ? _db.DeviceUniqueId : "N/A" },
                { "DeviceCode", _db != null ? _db.DeviceCode : "N/A" }
            });
        }

        /// <summary>
        /// Only called while the network is still connected; the message stays at the head, so the
        /// loop retries the same message.
        /// </summary>
        private void HandleOperationCancelledException(OperationCanceledException ocex, RestMessage message, bool isConnected)
        {
            // Treat internal cancellations like timeouts and continue processing the queue
            Crashes.TrackError(ocex, new Dictionary<string, string>
            {
                { "When", DateTime.Now.ToString("dd/MM HH:mm:ss") },
                { "Where", "HTTP Message Pump - Operation Cancelled" },
                { "BaseUrl", message.SendToErpApi ? Database.Instance.ErpUrl : Database.Instance.BaseUrl },
                { "Topic", message.Topic },
                { "IsNetworkConnected", isConnected ? "True" : "False" },
                { "DeviceID", _db != null ? _db.DeviceUniqueId : "N/A" },
                { "DeviceCode", _db != null ? _db.DeviceCode : "N/A" }
            });
        }

        /// <summary>
        /// Reporting only; the caller has already confirmed the message before this runs.
        /// </summary>
        private void HandleBadRequest(HttpResponseMessage response, RestMessage msg)
        {
            Crashes.TrackError(new Exception("HTTP Message Pump - Bad Request"), new Dictionary<string, string>
            {
                { "When", DateTime.Now.ToString("dd/MM HH:mm:ss") },
                { "StatusCode", response.StatusCode.ToString() },
                { "BaseUrl", msg.SendToErpApi ? Database.Instance.ErpUrl : Database.Instance.BaseUrl },
                { "Topic", msg.Topic },
                { "DeviceID", _db != null ? _db.DeviceUniqueId : "N/A" },
                { "Content", msg.JsonBody.Truncate(_APP_CENTER_PROPERTY_VALUE_MAX_LENGTH) },
                { "DeviceCode", _db != null ? _db.DeviceCode : "N/A" }
            });
        }

        /// <summary>
        /// Reporting only; the caller confirms the message first, so a rejected message is not
        /// resent.
        /// </summary>
        private void HandleUnAuthorised(HttpResponseMessage response, RestMessage msg)
        {
            Crashes.TrackError(new Exception("HTTP Message Pump - UnAuthorised"), new Dictionary<string, string>
            {
                { "When", DateTime.Now.ToString("dd/MM HH:mm:ss") },
                { "StatusCode", response.StatusCode.ToString() },
                { "BaseUrl", msg.SendToErpApi ? Database.Instance.ErpUrl : Database.Instance.BaseUrl },
                { "Topic", msg.Topic },
                { "DeviceID", _db != null ? _db.DeviceUniqueId : "N/A" },
                { "Content", msg.JsonBody.Truncate(_APP_CENTER_PROPERTY_VALUE_MAX_LENGTH) },
                { "DeviceCode", _db != null ? _db.DeviceCode : "N/A" }
            });
        }

        /// <summary>
        /// Reports a 500 response with its full body and the text between the first "&lt;!--" and
        /// the first "--&gt;". For example, the body "&lt;!--boom--&gt;" gives start 0+4=4 and end
        /// 8, so ServerExceptions is "boom".
        /// </summary>
        private async Task HandleInternalServerErrorAsync(HttpResponseMessage response, RestMessage msg)
        {
            var reason = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var serverExceptions = "";

            int start = reason.IndexOf("<!--");
            int end = reason.IndexOf("-->");
            start += 4;

            // Text is taken only when the closing marker sits at or after the start of the comment
            // text; otherwise ServerExceptions stays empty.
            if (start > 0 && end >= start)
            {
                serverExceptions = reason.Substring(start, end - start);
            }

            Crashes.TrackError(new Exception("Internal Server Error"), new Dictionary<string, string>
            {
                { "When", DateTime.Now.ToString("dd/MM HH:mm:ss") },
                { "StatusCode", response.StatusCode.ToString() },
                { "BaseUrl", Database.Instance.BaseUrl },
                { "Topic", msg.Topic },
                { "DeviceID", _db != null ? _db.DeviceUniqueId : "N/A" },
                { "DeviceCode", _db != null ? _db.DeviceCode : "N/A" },
                { "Content", msg.JsonBody.Truncate(_APP_CENTER_PROPERTY_VALUE_MAX_LENGTH) },
                { "ServerExceptions", serverExceptions },
                { "Reason", reason },
                { "First Sent At", msg.ObjectId.ToString() }
            });
        }

        /// <summary>
        /// Marks the message sent in the store, then dequeues the head, so an enqueue that finds the
        /// queue empty never reloads it from the store; only persisted messages raise
        /// HttpMessageSent, which drives the sent counter.
        /// </summary>
        private void ConfirmMessage(RestMessage msg)
        {
            lock (this)
            {
                _db.ConfirmSentMessage(msg);
                var queueCount = RemoveFromQueue();

                if (msg.Persist)
                {
                    HttpMessageSent?.Invoke(queueCount);
                }
            }
        }

        /// <summary>
        /// Drops the head without touching the store and returns what remains; on an empty queue
        /// TryDequeue returns false and the count is 0.
        /// </summary>
        private int RemoveFromQueue()
        {
            lock (_queueLock)
            {
                _queue.TryDequeue(out _);
                return _queue.Count;
            }
        }

        /// <summary>
        /// Returns true when the loop may go on to the next message; an inner WebException decides
        /// that itself, and anything else is reported and stops the run.
        /// </summary>
        private bool HandleHttpRequestException(HttpRequestException htex, RestMessage msg)
        {
            if (htex.InnerException != null && htex.InnerException.GetType() == typeof(WebException))
            {
                return HandleWebException((WebException)htex.InnerException, msg);
            }

            HandleGeneralException(htex, msg);
            return false;
        }

        /// <summary>
        /// Connection and name-resolution failures return false without a report, stopping the run
        /// with the message still at the head for the next start. A message containing "Bad
        /// Request" is reported and confirmed so it is not retried, and the run continues; any
        /// other status stops the run.
        /// </summary>
        private bool HandleWebException(WebException wex, RestMessage msg)
        {
            if (wex.Status == WebExceptionStatus.ConnectFailure || wex.Status.ToString() == "NameResolutionFailure")
            {
                return false;
            }

            if (wex.Message.Contains("Bad Request"))
            {
                Crashes.TrackError(wex, new Dictionary<string, string>
                {
                    { "When", DateTime.Now.ToString("dd/MM HH:mm:ss") },
                    { "Where", "HTTP Message Pump - SendAsync [WebException BAD REQUEST]" },
                    { "Topic", msg.Topic },
                    { "BaseUrl", Database.Instance.BaseUrl },
                    { "DeviceID", _db != null ? _db.DeviceUniqueId : "N/A" },
                    { "DeviceCode", _db != null ? _db.DeviceCode : "N/A" }
                });
                ConfirmMessage(msg);
                return true;
            }

            return false;
        }

        private void LogNotFoundResponseCode(HttpResponseMessage response, RestMessage msg)
        {
            Crashes.TrackError(new Exception("HTTP Message Pump - Not Found Response"), new Dictionary<string, string>
            {
                { "When", DateTime.Now.ToString("dd/MM HH:mm:ss") },
                { "StatusCode", response.StatusCode.ToString() },
                { "BaseUrl", Database.Instance.BaseUrl },
                { "Topic", msg.Topic },
                { "DeviceID", _db != null ? _db.DeviceUniqueId : "N/A" },
                { "DeviceCode", _db != null ? _db.DeviceCode : "N/A" },
                { "MsgId", msg.ObjectId.ToString() },
                { "Content", msg.JsonBody.Truncate(_APP_CENTER_PROPERTY_VALUE_MAX_LENGTH) }
            });
        }

        private void LogGoneResponseCode(HttpResponseMessage response, RestMessage msg)
        {
            Crashes.TrackError(new Exception("HTTP Message Pump - GONE Response"), new Dictionary<string, string>
            {
                { "When", DateTime.Now.ToString("dd/MM HH:mm:ss") },
                { "StatusCode", response.StatusCode.ToString() },
                { "BaseUrl", Database.Instance.BaseUrl },
                { "Topic", msg.Topic },
                { "DeviceID", _db != null ? _db.DeviceUniqueId : "N/A" },
                { "DeviceCode", _db != null ? _db.DeviceCode : "N/A" },
                { "MsgId", msg.ObjectId.ToString() },
                { "Content", msg.JsonBody.Truncate(_APP_CENTER_PROPERTY_VALUE_MAX_LENGTH) }
            });
        }

        /// <summary>
        /// Also used for 501, including the one built for unconfigured ERP messages, and for any
        /// status the switch does not match.
        /// </summary>
        private void LogUnhandledResponseCode(HttpResponseMessage response, RestMessage msg)
        {
            Crashes.TrackError(new Exception("HTTP Message Pump - Unhandled Response Code"), new Dictionary<string, string>
            {
                { "When", DateTime.Now.ToString("dd/MM HH:mm:ss") },
                { "StatusCode", response.StatusCode.ToString() },
                { "BaseUrl", Database.Instance.BaseUrl },
                { "Topic", msg.Topic },
                { "DeviceID", _db != null ? _db.DeviceUniqueId : "N/A" },
                { "DeviceCode", _db != null ? _db.DeviceCode : "N/A" },
                { "MsgId", msg.ObjectId.ToString() },
                { "Content", msg.JsonBody.Truncate(_APP_CENTER_PROPERTY_VALUE_MAX_LENGTH) }
            });
        }

        /// <summary>
        /// Returns false only in the Unauthorized SqlError case, which tells RunQueueAsync to stop;
        /// every other response returns true after the head has been removed or confirmed.
        /// Exceptions from sending are not caught here and reach RunQueueAsync.
        /// </summary>
        private async Task<bool> SendMessageAndHandleResponseAsync(RestMessage message)
        {
            var apiService = RestService.Instance;

            HttpResponseMessage response;
            if (message.SendToErpApi)
            {
                // Without an ERP URL the message is not sent; the 501 built below falls into the
                // NotImplemented case.
                if (Database.Instance.IsErpURLSetup)
                {
                    response = await _welveRioEnqueueService.PostQueuedMessageAsync(message.Topic, message.JsonBody, message.HttpMethod);
                }
                else
                {
                    // Confirm messages without sending them
                    response = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                }
            }
            else
            {
                response = await apiService.SendRestMessageAsync(message).ConfigureAwait(false);
            }

            // Disposes the response, real or built locally, once its status has been handled.
            using (response)
            {
                switch (response.StatusCode) {
                    case HttpStatusCode.OK:
                    case HttpStatusCode.Created:
                    case HttpStatusCode.NoContent:
                    // A 400 is confirmed like a success, so the rejected message is never resent,
                    // and is then reported.
                    case HttpStatusCode.BadRequest:
                        ConfirmMessage(message);
                        if (response.StatusCode == HttpStatusCode.BadRequest)
                        {
                            HandleBadRequest(response, message);
                        }
                        break;
                    case HttpStatusCode.Unauthorized:
                        // A reason phrase containing "SqlError" moves the message from head to
                        // tail without confirming it and ends the run; any other 401 is confirmed
                        // and reported. For example, queue [A,B] with A getting this reply becomes
                        // [B,A], and the loop stops.
                        if (response.ReasonPhrase.Contains("SqlError"))
                        {
                            RemoveFromQueue();
                            Enqueue(message);
                            return false;
                        }
                        ConfirmMessage(message);
                        HandleUnAuthorised(response, message);
                        break;
                    case HttpStatusCode.InternalServerError:
                        // A 500 removes the message from memory without ConfirmSentMessage being
                        // called, so the store is not told it was sent.
                        RemoveFromQueue();
                        await HandleInternalServerErrorAsync(response, message).ConfigureAwait(false);
                        break;
                    case HttpStatusCode.NotFound:
                        ConfirmMessage(message);
                        LogNotFoundResponseCode(response, message);
                        break;
                    case HttpStatusCode.Gone:
                        ConfirmMessage(message);
                        LogGoneResponseCode(response, message);
                        break;
                    case HttpStatusCode.NotImplemented:
                        ConfirmMessage(message);
                        LogUnhandledResponseCode(response, message);
                        break;
                    default:
                        // Unmatched statuses are treated like a 500: removed from memory without
                        // confirmation in the store, then reported.
                        RemoveFromQueue();
                        LogUnhandledResponseCode(response, message);
                        break;
                }
                return true;
            }
        }

        /// <summary>
        /// Runs until the queue empties, a shutdown is requested, the network drops, a send returns
        /// false or a handler says to stop; in each case both flags are reset at the end.
        /// </summary>
        private async Task RunQueueAsync()
        {
            RestMessage message = null;
            while (!_shutdown)
            {
                try
                {
                    if (IsQueueEmpty)
                    {
                        // We're done processing all items - stop processing the queue
                        break;
                    }

                    if (_shutdown)
                    {
                        break;
                    }

                    if (!Connectivity.Current.NetworkAccess.IsNetworkConnected())
                    {
                        break;
                    }

                    // Peeks rather than dequeues: the message leaves the queue only when a handler
                    // removes or confirms it, so a run that stops early leaves it first in line.
                    message = _queue.Peek();

                    // A message with no token of its own is sent only if the database holds a
                    // global token; when neither exists it is dropped from memory without
                    // confirmation and the loop moves on.
                    if (string.IsNullOrEmpty(message.AuthToken) && string.IsNullOrEmpty(Database.AuthToken))
                    {
                        RemoveFromQueue();
                        continue;
                    }

                    var ok = await SendMessageAndHandleResponseAsync(message).ConfigureAwait(false);
                    if (!ok) break;

                    if (_shutdown) break;
                } 
                catch (HttpRequestException htex)
                {
                    if (!HandleHttpRequestException(htex, message))
                    {
                        break;
                    }
                }
                catch (WebException wex)
                {
                    if (!HandleWebException(wex, message))
                    {
                        break;
                    }
                }
                catch (OperationCanceledException ocex)
                {
                    // A cancellation with the network still up is treated as a timeout, and the
                    // same head message is tried again; with the network down the run stops and
                    // only a debug line is written.
                    var isConnected = Connectivity.Current.NetworkAccess.IsNetworkConnected();

                    if (isConnected)
                    {
                        HandleOperationCancelledException(ocex, message, isConnected);
                        continue;
                    }
                    else {
                        RestService.LogDebug($"HttpMessagePump - {HelperFunctions.GetCallerName()} - OperationCanceledException isConnected:{isConnected}");
                        break;
                    }
                }
                catch (Exception ex)
                {
                    HandleGeneralException(ex, message);
                    break;
                }

            }
            // Raises HttpMessagePumpStatusChanged with running false and the remaining count, then
            // clears any stop request so the next StartProcessing is not refused.
            IsQueueRunning = false;
            _shutdown = false;
        }
    }
}
