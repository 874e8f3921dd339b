/*
 * HTTP client for one server. getString and postString send a request and return the body as
 * text, recording how it went in Answered, Succeeded, Status and NoAnswerReason. openStream reads
 * a server-sent events stream on a background thread and passes each event to a callback until
 * the server closes it or it stays silent too long, which it reports, or until it is replaced or
 * the client is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// One HttpClient serves every request. Send resets and then sets the result properties, so
    /// they always describe the latest request only. At most one stream runs at a time: streamStop
    /// and streamThread name it, and they are read and written under streamLock.
    /// </summary>
    public class SOLNOTECHttp : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private readonly string scheme;
        private readonly HttpClient client;
        private readonly object streamLock = new object();
        private string baseAddress = string.Empty;
        /// <summary>
        /// Stays 100 until Link sets it. Zero or less means Send sets no time limit. For a stream
        /// the limit only covers the wait for the headers, because Send disposes its token source
        /// once the response is returned.
        /// </summary>
        private int timeoutSeconds = 100;
        private string defaultAccept = "application/json";
        private string bearer;
        /// <summary>
        /// Volatile because Send, getString and ReadStream read it without taking streamLock.
        /// </summary>
        private volatile bool disposed;
        /// <summary>
        /// The running stream's cancellation source. ReadStream clears it only while it still
        /// belongs to that stream, so a newer stream is left in place.
        /// </summary>
        private CancellationTokenSource streamStop;
        private Thread streamThread;

        public SOLNOTECHttp(bool secure, bool selfSign)
        {
            scheme = secure ? "https" : "http";
            HttpClientHandler handler = new HttpClientHandler();
            if (selfSign)
                handler.ServerCertificateCustomValidationCallback = delegate { return true; };
            client = new HttpClient(handler);
            // Each request sets its own time limit, so a stream can stay open without one.
            client.Timeout = Timeout.InfiniteTimeSpan;
        }

        /// <summary>
        /// True once any response arrived, whatever its status; an error status still counts as
        /// answered.
        /// </summary>
        public bool Answered { get; private set; }

        private void setAnswered(bool b)
        {
            Answered = b;
        }

        public bool Succeeded { get; private set; }

        private void setSucceeded(bool b)
        {
            Succeeded = b;
        }

        public int Status { get; private set; }

        private void setStatus(int i)
        {
            Status = i;
        }

        /// <summary>
        /// After a failed request this is "disposed", "timeout" or the innermost exception's
        /// message; it is empty after an answer.
        /// </summary>
        public string NoAnswerReason { get; private set; } = string.Empty;

        private void setNoAnswerReason(string s)
        {
            NoAnswerReason = s;
        }

        public bool isStreaming { get; private set; }

        private void setStreaming(bool b)
        {
            isStreaming = b;
        }

        public void Link(string hostPort, int seconds, string type)
        {
            onConsole?.Invoke($"Link({hostPort}, {seconds}, {type})");
            baseAddress = scheme + "://" + hostPort;
            timeoutSeconds = seconds;
            defaultAccept = MediaType(type);
        }

        /// <summary>
        /// Every later request sends this token as a Bearer Authorization header; while it is null
        /// no such header is sent.
        /// </summary>
        public void AddBearerAuthentication(string token)
        {
            bearer = token;
        }

        /// <summary>
        /// Retries only when no answer came at all, with no pause between attempts. An error status
        /// is returned as it is, so callers must check Succeeded or Status. With tries 3, two
        /// timeouts followed by an answer returns the third body; tries 0 or 1 means a single
        /// attempt. Null means there was no answer or the body could not be read.
        /// </summary>
        public string getString(string path, int tries)
        {
            onConsole?.Invoke($"getString({path}, {tries})");
            for (int attempt = 1; ; attempt++)
            {
                string text = ReadBody(Send(HttpMethod.Get, path, defaultAccept, null, null,
                    HttpCompletionOption.ResponseContentRead));
                if (Answered || disposed || attempt >= tries)
                    return text;
            }
        }

        /// <summary>
        /// A single attempt. Extra headers are added without validation, and Send disposes the
        /// content in every case.
        /// </summary>
        public string postString(string path, string body, Dictionary<string, string> headers, string type)
        {
            onConsole?.Invoke($"postString({path}, {type})");
            HttpContent content = new StringContent(body, Encoding.UTF8, MediaType(type));
            return ReadBody(Send(HttpMethod.Post, path, defaultAccept, content, headers,
                HttpCompletionOption.ResponseContentRead));
        }

        /// <summary>
        /// Any earlier stream is ended first and its thread waited for. Returns false when no
        /// answer came, the status was not a success (the response is disposed), or the client was
        /// disposed in the meantime. onMessage receives the event name, data and id.
        /// </summary>
        public bool openStream(string path, Action<string, string, string> onMessage, Action<string> onEnded, int silentSeconds)
        {
            onConsole?.Invoke($"openStream({path}, {silentSeconds})");
            EndStream();
            HttpResponseMessage response = Send(HttpMethod.Get, path, "text/event-stream", null, null,
                HttpCompletionOption.ResponseHeadersRead);
            if (response == null)
                return false;
            if (!Succeeded)
            {
                response.Dispose();
                return false;
            }
            CancellationTokenSource stop = new CancellationTokenSource();
            Thread thread = new Thread(() => ReadStream(response, stop, onMessage, onEnded, silentSeconds));
            thread.Name = "SOLNOTECHttp stream";
            thread.IsBackground = true;
            // The disposed check and the start of the thread share the lock with Dispose. Either
            // Dispose finds streamStop and cancels it, or this code sees disposed and gives up.
            lock (streamLock)
            {
                if (disposed)
                {
                    response.Dispose();
                    return false;
                }
                streamStop = stop;
                streamThread = thread;
                setStreaming(true);
                thread.Start();
            }
            return true;
        }

        public void Dispose()
        {
            CancellationTokenSource stop;
            lock (streamLock)
            {
                // Makes a second Dispose a no-op.
                if (disposed)
                    return;
                disposed = true;
                stop = streamStop;
            }
            onConsole?.Invoke("Dispose()");
            // The stream thread notices at once and ends; it is not waited for, so Dispose may also
            // be called from within the stream callbacks.
            stop?.Cancel();
            // A request still in flight then fails, and its reason reads "disposed" because Send
            // checks that flag before the timeout.
            client.Dispose();
        }

        private static string MediaType(string type)
        {
            // Only "txt" gives text/plain; any other value, null included, gives JSON.
            return type == "txt" ? "text/plain" : "application/json";
        }

        // Sends one request and sets the result properties. Returns the response (to be disposed
        // by the caller) whatever its status, or null when no answer arrived.
        private HttpResponseMessage Send(HttpMethod method, string path, string accept, HttpContent content,
            Dictionary<string, string> headers, HttpCompletionOption option)
        {
            setAnswered(false);
            setSucceeded(false);
            setStatus(0);
            setNoAnswerReason(string.Empty);
            if (disposed)
            {
                content?.Dispose();
                setNoAnswerReason("disposed");
                return null;
            }
            HttpRequestMessage request = null;
            CancellationTokenSource timeout = new CancellationTokenSource();
            try
            {
                request = new HttpRequestMessage(method, baseAddress + path);
                request.Content = content;
                request.Headers.Accept.ParseAdd(accept);
                if (bearer != null)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                if (headers != null)
                {
                    foreach (KeyValuePair<string, string> header in headers)
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                // Seconds to milliseconds: 30 becomes 30000.
                if (timeoutSeconds > 0)
                    timeout.CancelAfter(timeoutSeconds * 1000);
                // Blocks the calling thread until the answer or the time limit.
                HttpResponseMessage response = client.SendAsync(request, option, timeout.Token).GetAwaiter().GetResult();
                setAnswered(true);
                setStatus((int)response.StatusCode);
                setSucceeded(response.IsSuccessStatusCode);
                return response;
            }
            catch (Exception e)
            {
                // Disposed is tested before the timeout, since disposing the client also cancels
                // the request.
                setNoAnswerReason(disposed ? "disposed" : timeout.IsCancellationRequested ? "timeout" : Innermost(e).Message);
                onConsole?.Invoke($"{method} {path}: no answer, {NoAnswerReason}");
                return null;
            }
            finally
            {
                // Disposing the request disposes its content. If the request was never built, the
                // content is disposed directly. The returned response stays readable either way.
                if (request != null)
                    request.Dispose();
                else
                    content?.Dispose();
                timeout.Dispose();
            }
        }

        /// <summary>
        /// Always disposes the response. Null does not tell a missing answer from a failed read;
        /// Answered does.
        /// </summary>
        private string ReadBody(HttpResponseMessage response)
        {
            if (response == null)
                return null;
            try
            {
                return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECHttp.ReadBody()", e);
                return null;
            }
            finally
            {
                response.Dispose();
            }
        }

        // Ends the running stream, if any, and waits for its thread unless called from it.
        private void EndStream()
        {
            CancellationTokenSource stop;
            Thread thread;
            // The fields are read under the lock, but Join runs outside it because ReadStream's
            // finally needs streamLock, and waiting while holding it would deadlock.
            lock (streamLock)
            {
                stop = streamStop;
                thread = streamThread;
            }
            if (stop == null)
                return;
            stop.Cancel();
            // When called from the stream's own callback, for instance onMessage opening a new
            // stream, joining would wait on itself. The loop instead stops at its next
            // cancellation check.
            if (thread != Thread.CurrentThread)
                thread.Join();
        }

        private void ReadStream(HttpResponseMessage response, CancellationTokenSource stop,
            Action<string, string, string> onMessage, Action<string> onEnded, int silentSeconds)
        {
            string reason = "closed by server";
            bool byCaller = false;
            // Zero or less means waiting forever for the next line.
            int silence = silentSeconds > 0 ? silentSeconds * 1000 : Timeout.Infinite;
            Task<string> read = null;
            try
            {
                StreamReader reader = new StreamReader(response.Content.ReadAsStreamAsync().GetAwaiter().GetResult(), Encoding.UTF8);
                string eventName = null;
                string id = null;
                StringBuilder data = null;
                while (true)
                {
                    stop.Token.ThrowIfCancellationRequested();
                    read = reader.ReadLineAsync();
                    // Cancelling stop throws OperationCanceledException here, which is caught
                    // below as an end the caller asked for. With silentSeconds 30, no line within
                    // 30 seconds ends the stream as "silent for 30 seconds", and that end is
                    // reported through onEnded.
                    if (!read.Wait(silence, stop.Token))
                    {
                        reason = "silent for " + silentSeconds + " seconds";
                        break;
                    }
                    string line = read.Result;
                    // End of the body: the reason stays "closed by server".
                    if (line == null)
                        break;
                    if (line.Length == 0)
                    { // end of event
                        // An event without any data line is dropped. The event name is reset, but
                        // the id carries over to later events.
                        if (data != null)
                        {
                            try
                            {
                                onMessage?.Invoke(eventName ?? "message", data.ToString(), id);
                            }
                            catch (Exception e)
                            {
                                onException?.Invoke("SOLNOTECHttp.onMessage()", e);
                            }
                        }
                        eventName = null;
                        data = null;
                        continue;
                    }
                    if (line[0] == ':')
                        continue; // comment, only shows the stream is alive
                    // "data: hello" gives field "data" and value "hello", with one leading space
                    // removed. A bare "data" gives an empty value. Two data lines "a" and "b" join
                    // as "a\nb". Other fields are ignored.
                    int colon = line.IndexOf(':');
                    string field = colon < 0 ? line : line.Substring(0, colon);
                    string value = colon < 0 ? string.Empty : line.Substring(colon + 1);
                    if (value.StartsWith(" ", StringComparison.Ordinal))
                        value = value.Substring(1);
                    if (field == "event")
                        eventName = value;
                    else if (field == "data")
                        data = data == null ? new StringBuilder(value) : data.Append('\n').Append(value);
                    else if (field == "id")
                        id = value;
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                // Only a cancellation of this stream's own source lands here; any other
                // cancellation falls to the general catch.
                reason = disposed ? "disposed" : "replaced";
                byCaller = true;
            }
            catch (Exception e)
            {
                reason = "error, " + Innermost(e).Message;
                onException?.Invoke("SOLNOTECHttp.ReadStream()", e);
            }
            finally
            {
                // A read left pending fails once the response is disposed; nobody waits for it.
                if (read != null && !read.IsCompleted)
                    read.ContinueWith(t => GC.KeepAlive(t.Exception), CancellationToken.None,
                        TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
                response.Dispose();
                lock (streamLock)
                {
                    // If a callback opened a new stream, streamStop already belongs to that
                    // stream, and this finally must not clear it.
                    if (streamStop == stop)
                    {
                        streamStop = null;
                        streamThread = null;
                        setStreaming(false);
                    }
                }
                onConsole?.Invoke("stream ended, " + reason);
                // Runs outside the lock, so onEnded may open a new stream.
                try
                {
                    // An end the caller asked for (Dispose, a new stream) is not reported back.
                    if (!byCaller)
                        onEnded?.Invoke(reason);
                }
                catch (Exception e)
                {
                    onException?.Invoke("SOLNOTECHttp.onEnded()", e);
                }
            }
        }

        private static Exception Innermost(Exception e)
        {
            // Reports the deepest cause, for example a socket error wrapped inside an
            // HttpRequestException.
            while (e.InnerException != null)
                e = e.InnerException;
            return e;
        }
    }
}
