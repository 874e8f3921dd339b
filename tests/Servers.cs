/*
 * In-process servers for the tests. Server wraps the openHAB stub loaded from items.json beside
 * the test binaries, queues each command as "item value" and each rule run as "rule uid", and lets
 * a test take them in order or push a device state over REST. PageServer answers every request
 * with the same HTML page. WaitFor is the shared polling helper.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using OpenHAB.Stub;
using Xunit;

namespace Tests;

/// <summary>The openHAB stand-in in-process on 127.0.0.1 and a free port, with the sample items.</summary>
public sealed class Server : IDisposable
{
    public const string Token = "secret";
    public static readonly string Items = Path.Combine(AppContext.BaseDirectory, "items.json");
    public readonly OpenHABServer Stub = new OpenHABServer(Items, Token);
    /// <summary>
    /// Filled by the stub's callbacks and drained by Next, in arrival order.
    /// </summary>
    readonly BlockingCollection<string> received = new BlockingCollection<string>();

    public Server()
    {
        Stub.onCommand = (item, value) => received.Add(item + " " + value);
        Stub.onRule = uid => received.Add("rule " + uid);
        // Start is called only after both callbacks are set; Port is then read from the stub.
        Stub.Start(0);
    }

    public int Port => Stub.Port;

    /// <summary>The next command or rule run the server received: "item value" or "rule uid".</summary>
    public string Next(int seconds = 10)
    {
        // Waits up to the given seconds; a timeout fails through Assert, so callers can expect
        // TrueException.
        Assert.True(received.TryTake(out string text, TimeSpan.FromSeconds(seconds)), "nothing reached the server");
        return text;
    }

    /// <summary>A device reporting a new state to the server.</summary>
    public void Put(string item, string state)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        // The PUT carries the bearer token, and Result blocks until the stub answers.
        Assert.True(http.PutAsync($"http://127.0.0.1:{Port}/rest/items/{item}/state", new StringContent(state)).Result.IsSuccessStatusCode);
    }

    public void Dispose() => Stub.Dispose();

    /// <summary>
    /// Polls every 50 ms and fails with an assertion once the deadline passes; a condition that is
    /// already true returns at once.
    /// </summary>
    public static void WaitFor(Func<bool> condition, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "condition not met in time");
            Thread.Sleep(50);
        }
    }
}

/// <summary>A web server that is not openHAB: every path answers an HTML page.</summary>
public sealed class PageServer : IDisposable
{
    readonly HttpListener listener = new HttpListener();

    public PageServer()
    {
        Port = OpenHABServer.FreePort();
        listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        listener.Start();
        // A background thread does not keep the test process alive.
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    // Blocks until a request arrives; after Dispose closes the listener this
                    // throws, and the empty catch ends the thread.
                    var context = listener.GetContext();
                    byte[] page = Encoding.UTF8.GetBytes("<html><body>router</body></html>");
                    context.Response.ContentType = "text/html";
                    context.Response.OutputStream.Write(page, 0, page.Length);
                    context.Response.Close();
                }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    public int Port { get; }

    public void Dispose() => listener.Close();
}
