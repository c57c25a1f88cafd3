using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using System.Threading;
using Markdig;

using System.Web;
using System.Text.Json;
using Fenrivo.WebForms.QI;

namespace Fenrivo.WebForms;

/// <summary>
/// Handles one browser chat connection. Pending questions to the client are kept in
/// _completionSources under ids taken from _idCounter. The client echoes the id back when it
/// replies.
/// </summary>
public class AIWebSocketHandler : WebSocketHandlerBase, IAICommunicationHandler, IDisposable
{
    /// <summary>
    /// Timeouts are in seconds. An alert waits up to 3 minutes for the user, and opening a form
    /// waits 30 seconds.
    /// </summary>
    private const int DisplayAlertTimeout = 180;
    private const int OpenFormTimeout = 30;

    /// <summary>
    /// The dictionary holds TaskCompletionSource&lt;bool&gt; for alerts and
    /// TaskCompletionSource&lt;string&gt; for forms. That is why the value is typed object, and
    /// Dispose tells the two apart by casting.
    /// </summary>
    private Controller _controller;
    private int _idCounter = 0;

    // Dictionary to store TaskCompletionSources (or CancellationTokenSources to support timeout to cancel the display of alerts) 
    // and their timestamps (for cleanup). 
    // These are replies to an Ask from the server from the client, i.e. they are the client's responses.
    private readonly Dictionary<int, (object tcs, long timestamp, CancellationTokenSource cts)> _completionSources = new();
    private readonly object _completionSourcesLock = new();

    public AIWebSocketHandler(HttpContext context)
    {
        _controller = Controller.GetCurrentController(context, false);

        Controller.WriteToLog("AIWebSocketHandler instance created.", true);
    }

    protected override async Task OnMessageReceived(string message)
    {
        try
        {
            dynamic json = Newtonsoft.Json.JsonConvert.DeserializeObject(message);

            if (json.type == "request")
                await HandleRequest(json);
            else if (json.type == "clearChat")
                HandleClearChat();
            else if (json.type == "displayAlertResult")
                HandleDisplayAlertResult(json);
            else if (json.type == "openFormResult")
                HandleOpenFormResult(json);
            else
            {
                // Unknown message types are echoed back unchanged, with a prefix.
                var buffer = Encoding.UTF8.GetBytes("Server received: " + message);
                await SendAsync(new ArraySegment<byte>(buffer)); // Send back an echo message
            }
        }
        catch (Exception ex)
        {
            Controller.WriteToLog(ex);
        }
    }

    private async Task HandleRequest(dynamic json)
    {
        string responseJson;

        // Only the first connection that sends a request becomes the handler the chat engine uses.
        // Later connections leave it in place.
        if (Controller.AICommunicationHandler == null)
            Controller.AICommunicationHandler = this;

        try
        {
            string context = json.context;
            string request = json.request;

            var chatData = Controller.AIChatData;

            // The chat engine calls ToolHandler synchronously, so it must be set before
            // SendMessageAsync starts.
            chatData.ToolHandler = ToolHandler;
            chatData.SetPendingFormContext(context);

            // Process the JSON data as needed
            string result = await chatData.SendMessageAsync(request);

            responseJson = Newtonsoft.Json.JsonConvert.SerializeObject(new { response = result });
        }
        catch (Exception ex)
        {
            Controller.WriteToLog(ex);

            // A failure still goes back as an ordinary response, so the client gets an answer to
            // every request.
            responseJson = Newtonsoft.Json.JsonConvert.SerializeObject(new { response = $"Bohužel, nastala chyba: {ex.Message}" });
        }

        await SendAsync(Encoding.UTF8.GetBytes(responseJson));
    }

    /// <summary>
    /// This is synchronous because the chat engine calls it directly. AsyncContext.Run blocks until
    /// the send finishes, so tool messages go out in the order they were produced.
    /// </summary>
    void ToolHandler(JsonNode json)
    {
        try
        {
            var  buffer = JsonSerializer.SerializeToUtf8Bytes(json);
            Nito.AsyncEx.AsyncContext.Run(() => SendAsync(buffer));
        }
        catch (Exception ex)
        {
            Controller.WriteToLog(ex);
        }
    }

    private void HandleClearChat()
    {
        var chatData = Controller.AIChatData;
        chatData.ClearChat();
    }

    protected override async Task OnBinaryReceived(byte[] data)
    {
        await SendAsync(data);
    }

    public Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
    {
        var tcs = new TaskCompletionSource<bool>();

        // Create a unique ID for the request
        var id = Interlocked.Increment(ref _idCounter);

        // Cancellation token source for timeout
        var cts = new CancellationTokenSource();
        cts.CancelAfter(TimeSpan.FromSeconds(DisplayAlertTimeout)); // Set the timeout
        var token = cts.Token;

        // Register a cancellation callback to handle timeouts
        token.Register(() =>
        {
            // Once the entry is removed, a reply that arrives late finds no id and is ignored by
            // HandleDisplayAlertResult. A task already completed by a reply or a send error had
            // no timeout, so nothing is sent.
            if (!tcs.TrySetResult(false)) // Treat timeout as a failure
                return;

            // Remove the completion source to clean up
            lock (_completionSourcesLock)
            {
                _completionSources.Remove(id);
            }

            // Send a message that we do not expect a reply
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(new { type = "displayAlertTimeout", id = id });
            SendAsync(json);
            cts.Dispose();
        });

        // Store the TaskCompletionSource (or CTS) and its timestamp in the dictionary
        lock (_completionSourcesLock)
        {
            _completionSources.Add(id, (tcs, DateTimeOffset.UtcNow.Ticks, cts));
        }

        // Send the request to the client
        try
        {
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(new { type = "displayAlert", id = id, title = title, message = message, accept = accept, cancel = cancel });
            Nito.AsyncEx.AsyncContext.Run(() => SendAsync(json));
        }
        catch (Exception ex)
        {
            Controller.WriteToLog(ex);

            // The caller sees the send error through the task. Cancelling the token then runs the
            // callback above, whose TrySetResult has no effect on the already-faulted task.
            tcs.TrySetException(ex);
            cts.Cancel(); // eventually also give up
            cts.Dispose();
            lock (_completionSourcesLock)
            {
                _completionSources.Remove(id);
            }
        }

        return tcs.Task;
    }

    private void HandleDisplayAlertResult(dynamic json)
    {
        // Extract the ID and result
        int id = (int)json.id;
        (object tcs, long timestamp, CancellationTokenSource cts) completionSource;

        // The entry is removed under the lock before the task is completed. A duplicate reply for
        // the same id then returns early.
        lock (_completionSourcesLock)
        {
            if (!_completionSources.TryGetValue(id, out completionSource))
                return;

            _completionSources.Remove(id);
        }

        bool result = (bool)json.result;

        // Complete the TaskCompletionSource with the result
        (completionSource.tcs as TaskCompletionSource<bool>).TrySetResult(result);
        completionSource.cts?.Cancel();
        completionSource.cts?.Dispose();
    }

    public Task<string> OpenForm(string pfpfid)
    {
        var tcs = new TaskCompletionSource<string>();

        // Create a unique ID for the request
        var id = Interlocked.Increment(ref _idCounter);

        // Cancellation token source for timeout
        var cts = new CancellationTokenSource();
        cts.CancelAfter(TimeSpan.FromSeconds(OpenFormTimeout)); // Set the timeout
        var token = cts.Token;

        // Register a cancellation callback to handle timeouts
        token.Register(() =>
        {
            // On timeout the caller receives an empty string instead of the JSON result object.
            tcs.TrySetResult(""); // Treat timeout as a failure

            // Remove the completion source to clean up
            lock (_completionSourcesLock)
            {
                _completionSources.Remove(id);
            }
            cts.Dispose();
        });

        // Store the TaskCompletionSource (or CTS) and its timestamp in the dictionary
        lock (_completionSourcesLock)
        {
            _completionSources.Add(id, (tcs, DateTimeOffset.UtcNow.Ticks, cts));
        }

        // Send the request to the client
        try
        {
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(new { type = "openForm", id = id, pfpfid = pfpfid });
            Nito.AsyncEx.AsyncContext.Run(() => SendAsync(json));
        }
        catch (Exception ex)
        {
            Controller.WriteToLog(ex);

            tcs.TrySetException(ex);
            cts.Cancel(); // eventually also give up
            cts.Dispose();
            lock (_completionSourcesLock)
            {
                _completionSources.Remove(id);
            }
        }

        return tcs.Task;
    }

    private void HandleOpenFormResult(dynamic json)
    {
        // Extract the ID and result
        int id = (int)json.id;
        (object tcs, long timestamp, CancellationTokenSource cts) completionSource;

        lock (_completionSourcesLock)
        {
            if (!_completionSources.TryGetValue(id, out completionSource))
                return;
            _completionSources.Remove(id);
        }

        // When error is missing or empty, the form is taken as opened. Either way the caller
        // receives a JSON string with result and reason fields.
        string error = (string)json.error; // undefined if probably OK
        string result;
        if (!string.IsNullOrEmpty(error))
        {
            result = Newtonsoft.Json.JsonConvert.SerializeObject(new { result = false, reason = (string)json.error });
        }
        else
        {
            result = Newtonsoft.Json.JsonConvert.SerializeObject(new { result = true, reason = $"Opened form '{json.pfpfid}'." });
        }

        // Complete the TaskCompletionSource with the result
        (completionSource.tcs as TaskCompletionSource<string>).TrySetResult(result);
        completionSource.cts?.Cancel();
        completionSource.cts?.Dispose();
    }

    /// <summary>
    /// Completes every pending task, with false for alerts and an empty string for forms, so
    /// callers awaiting a client reply do not wait forever after the connection ends.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_completionSources.Count == 0)
            return;

        List<(object tcs, long timestamp, CancellationTokenSource cts)> items;
        lock (_completionSourcesLock)
            items = _completionSources.Values.ToList();
        foreach (var item in items)
        {
            if (item.tcs is TaskCompletionSource<bool> tcsb)
            {
                if (!tcsb.Task.IsCanceled && !tcsb.Task.IsCompleted && !tcsb.Task.IsFaulted)
                    tcsb.TrySetResult(false);
            }
            else
            {
                // Anything that is not a bool source is taken to be a string source, because only
                // these two kinds are stored.
                var tcss = item.tcs as TaskCompletionSource<string>;

                if (!tcss.Task.IsCanceled && !tcss.Task.IsCompleted && !tcss.Task.IsFaulted)
                    tcss.TrySetResult("");
            }
            item.cts.Cancel();
            item.cts.Dispose();
        }

        lock (_completionSourcesLock)
            _completionSources.Clear();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    ~AIWebSocketHandler()
    {
        Dispose(false);
    }
}
