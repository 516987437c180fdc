/*
 * Makes one process the player and turns later launches into messages sent to it. The process that
 * creates the named mutex starts a background pipe server. A later process that has a launch URI
 * writes it to the pipe as one UTF-8 line and shuts down. Lines received by the server are parsed
 * into launch requests and raised through LaunchRequested on the UI thread. The first process's
 * own URI is parsed into PendingLaunch. If forwarding fails, the later process plays the URI
 * itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace M3u8Player;

// Application shell and single-instance handling. A launch handed to a running instance
// travels over a named pipe and the second process exits.
public sealed record LaunchRequest(string Url, string Title, string Referer, string Back);

public partial class App : Application
{
    private const string PipeName = "BrareTia.LaunchUri";
    private const string MutexName = "BrareTia.LaunchUri.Server";
    private static Mutex? _mutex;
    private bool _ownsPipe;

    public static LaunchRequest? PendingLaunch { get; set; }
    public static event Action<LaunchRequest>? LaunchRequested;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var uri = FindUriArg(e.Args);

        // The constructor requests initial ownership, and first comes back true only when this
        // call created the mutex, so that flag alone decides which process serves the pipe.
        _mutex = new Mutex(true, MutexName, out bool first);
        _ownsPipe = first;
        // A later process lets its handle go at once: held, it would keep the mutex alive after the
        // first process exits, and no launch would be first again while this one stays open.
        if (!first) { _mutex.Dispose(); _mutex = null; }

        if (first)
        {
            StartPipeServer();
            PendingLaunch = uri is null ? null : ParseUri(uri);
        }
        else if (uri is not null)
        {
            // Another instance is running: hand the request over and get out.
            if (TryForward(uri)) { Shutdown(); return; }
            // The other instance was closed just now; play it in this fresh one instead.
            PendingLaunch = ParseUri(uri);
        }

        new MainWindow().Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_ownsPipe)
        {
            // A failed release is swallowed so shutdown goes on; the handle is disposed either
            // way.
            try { _mutex?.ReleaseMutex(); } catch { }
        }
        _mutex?.Dispose();
        base.OnExit(e);
    }

    private static string? FindUriArg(string[] args)
    {
        foreach (var arg in args)
        {
            // Null arguments become empty and are skipped. The first argument starting with the
            // scheme prefix wins, compared ignoring case.
            var value = arg?.Trim() ?? "";
            if (value.StartsWith("torvotix:", StringComparison.OrdinalIgnoreCase)) return value;
        }
        return null;
    }

    // Parses torvotix://play?url=...&title=...&referer=...&back=... (scheme and path also accepted, e.g. torvotix:play?...).
    public static LaunchRequest? ParseUri(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var value = raw.Trim();
        if (!value.StartsWith("torvotix:", StringComparison.OrdinalIgnoreCase)) return null;

        value = value["torvotix:".Length..].TrimStart('/');
        var query = "";
        int q = value.IndexOf('?');
        if (q >= 0) { query = value[(q + 1)..]; }

        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            // A pair with no '=' or with '=' first is dropped, and a repeated key overwrites the
            // earlier value.
            if (eq <= 0) continue;
            var key = Uri.UnescapeDataString(pair[..eq]);
            if (key.Length == 0) continue;
            values[key] = Uri.UnescapeDataString(pair[(eq + 1)..]);
        }

        var url = Pick(values, "url");
        // A missing or blank url gives an all-empty request instead of null; null is kept for
        // input that lacks the scheme.
        if (string.IsNullOrWhiteSpace(url)) return new LaunchRequest("", "", "", "");
        var referer = Pick(values, "referer");
        var back = Pick(values, "back");
        // When back is blank, the referer is used in its place.
        return new LaunchRequest(url, Pick(values, "title"), referer,
            string.IsNullOrWhiteSpace(back) ? referer : back);
    }

    private static string Pick(Dictionary<string, string> values, string key)
        => values.TryGetValue(key, out var v) ? v.Trim() : "";

    private static bool TryForward(string raw)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits up to 1.5 seconds for the server. A timeout or any other error returns false,
            // so the caller opens the request locally.
            pipe.Connect(1500);
            using var writer = new StreamWriter(pipe, new System.Text.UTF8Encoding(false)) { AutoFlush = true };
            writer.WriteLine(raw);
            return true;
        }
        catch { return false; }
    }

    private void StartPipeServer()
    {
        var dispatcher = Dispatcher;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    // At most one server instance exists at a time; each connection is served once
                    // and disposed, then the loop creates a fresh server for the next client. Only
                    // the first line sent is read.
                    using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await pipe.WaitForConnectionAsync();
                    using var reader = new StreamReader(pipe, System.Text.Encoding.UTF8);
                    var raw = await reader.ReadLineAsync();
                    var request = raw is null ? null : ParseUri(raw);
                    // Invoke waits until the handlers finish on the UI thread, so the next
                    // connection is not accepted before then.
                    if (request is not null) dispatcher.Invoke(() => LaunchRequested?.Invoke(request));
                }
                catch { await Task.Delay(500); }
            }
        });
    }
}
