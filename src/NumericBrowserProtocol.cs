/*
 * Lets a router process learn whether a browser's focused field is numeric, using a named pipe
 * between the router and a native messaging host that the browser starts. The router runs a pipe
 * server and accepts only clients whose identity checks pass. For an eligible foreground window it
 * sends that window handle to each matching client and caches the one-byte answer as a short-lived
 * positive flag. The host connects as a pipe client under both "V1" and "V2" pipe names; for each
 * request it sends a length-prefixed JSON challenge on standard output and waits for a reply with
 * the matching id on standard input. Each side guards its shared state with a lock, and a tracer
 * records distinct stage names only when specific environment variables match.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.Principal;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Text.Json;

/// <summary>
/// Lets the router ask a known Chrome extension, through its native messaging host, for a fresh browser-local numeric flag.
/// Only the foreground window handle is sent to the host; it never receives composition text or text context.
/// Every failure reports the field as not numeric.
/// </summary>
internal sealed class NumericBrowserBridge : IDisposable
{
    /// <summary>
    /// Edition picks both the pipe name and the installation check on the router side, while the
    /// host serves both "V1" and "V2".
    /// </summary>
    const string Edition = "V1";
    /// <summary>
    /// A cached positive counts only within this window; observed at tick 1000, it is still valid
    /// at 1150 and expired at 1151.
    /// </summary>
    const int FreshMilliseconds = 150;
    readonly Action? changed;
    bool disposed;
    /// <summary>
    /// Guards clients, disposed, and every mutable field of each Client.
    /// </summary>
    readonly object gate = new();
    readonly List<Client> clients = [];
    readonly CancellationTokenSource stopping = new();

    NumericBrowserBridge(Action? changed)
    {
        this.changed = changed;
        // The listener starts as soon as the bridge exists and runs until stopping is cancelled.
        _ = Task.Run(ListenAsync);
    }

    internal static NumericBrowserBridge? CreateIfInstalled(Action? changed = null)
    {
        // When the install check fails, the caller gets null and no listener starts.
        var installed = NumericPeer.Installed(Environment.ProcessPath, Edition);
        NumericCiTrace.Mark(installed ? "router-marker-confirmed" : "router-marker-missing");
        return installed ? new(changed) : null;
    }

    async Task ListenAsync()
    {
        var token = stopping.Token;
        while (!token.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                // Each loop pass creates a new server instance, so a later host can connect after
                // the previous one is accepted. CurrentUserOnly limits connections to the same
                // user.
                pipe = new(
                    NumericPeer.PipeName(Edition),
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly
                );
                NumericCiTrace.Mark("router-listening");
                await pipe.WaitForConnectionAsync(token);
                var browser = NumericPeer.TrustedClient(pipe);
                NumericCiTrace.Mark(browser == null ? "router-rejected-host" : "router-accepted-host");
                lock (gate)
                {
                    // On rejection or after disposal, continue leaves pipe set, so the finally
                    // block disposes the connection.
                    if (disposed || browser == null) continue;
                    var client = new Client(pipe, browser);
                    clients.Add(client);
                    // Clearing pipe hands ownership to the Client, so the finally block no longer
                    // disposes an accepted connection.
                    pipe = null;
                    _ = Task.Run(() => ListenForRepliesAsync(client));
                    changed?.Invoke();
                }
            }
            catch (Exception ex) when (NumericPeer.ExpectedFailure(ex))
            {
                NumericCiTrace.Mark("router-listener", ex);
                // After an expected failure the loop waits one second before the next instance,
                // and cancellation during that wait ends the loop.
                if (!token.IsCancellationRequested)
                    try
                    {
                        await Task.Delay(1000, token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
            }
            finally
            {
                pipe?.Dispose();
            }
        }
    }

    async Task ListenForRepliesAsync(Client client)
    {
        try
        {
            // Replies are single bytes. The loop returns on a value above 1, on a reply with no
            // pending request, or when the pending result is already set.
            var message = new byte[1];
            while (await client.Pipe.ReadAsync(message, stopping.Token) > 0)
            {
                lock (gate)
                    if (disposed || message[0] > 1 || client.Pending is null || !client.Pending.TrySetResult(message[0])) return;
            }
        }
        catch (Exception ex) when (NumericPeer.ExpectedFailure(ex)) { }
        finally
        {
            // EOF, a protocol violation and an expected failure all end here, so the client is
            // removed in each case.
            Disconnect(client);
        }
    }

    void Disconnect(Client client)
    {
        lock (gate)
        {
            // Disconnect can be reached from both the reply loop and a failed query. Remove
            // returns false the second time, so that call does not raise changed again.
            var removed = clients.Remove(client);
            client.Pending?.TrySetCanceled();
            // changed fires only when the removed client held a positive flag, since only that
            // alters what Read and Matches report.
            if (removed && !disposed && client.Positive != null) changed?.Invoke();
        }
        client.Pipe.Dispose();
    }

    /// <summary>
    /// Returns the flag cached by earlier queries and, as a side effect, starts fresh queries whose
    /// answers update the cache later.
    /// </summary>
    internal bool Read(InputContext context)
    {
        lock (gate)
        {
            NumericCiTrace.Mark("router-eligible-field");
            // Returns false when no host is connected, the handle is zero, or the context's window
            // is no longer foreground.
            if (disposed || clients.Count == 0 || context.Foreground == 0 || NumericPeer.GetForegroundWindow() != context.Foreground) return false;
            var foregroundProcess = NumericPeer.WindowProcess(context.Foreground);
            var now = Environment.TickCount64;
            var numericInBrowser = false;
            foreach (var client in clients)
            {
                // Only clients whose browser process owns the foreground window are consulted.
                if (client.Browser.Pid != foregroundProcess) continue;
                NumericCiTrace.Mark("router-browser-matches");
                // True if any matching client holds a positive for this same context that is no
                // older than FreshMilliseconds.
                numericInBrowser |= client.Positive == context && now - client.ObservedAt <= FreshMilliseconds;
                // Allows at most one query per client at a time, and does not query the same
                // context again before NextQueryAt. That is 90 ms after a query starts, or 750 ms
                // after a non-fresh answer.
                if (client.Busy || (client.LastQuery == context && now < client.NextQueryAt)) continue;
                client.Busy = true;
                client.LastQuery = context;
                client.NextQueryAt = now + 90;
                // now is passed as the start time so QueryAsync can measure the whole round trip.
                _ = Task.Run(() => QueryAsync(client, context, now));
            }
            return numericInBrowser;
        }
    }

    /// <summary>
    /// A stricter check than Read. It confirms installation again, confirms the pipe's client
    /// identity still equals the accepted one, and confirms the browser still owns the foreground
    /// window. Any expected failure gives false.
    /// </summary>
    internal bool Matches(InputContext context)
    {
        lock (gate)
        {
            if (disposed || !NumericPeer.Installed(Environment.ProcessPath, Edition)) return false;
            var now = Environment.TickCount64;
            try
            {
                return clients.Any(c => c.Positive == context && now - c.ObservedAt <= FreshMilliseconds && NumericPeer.TrustedClient(c.Pipe) == c.Browser && NumericPeer.IsForeground(context.Foreground, c.Browser));
            }
            catch (Exception ex) when (NumericPeer.ExpectedFailure(ex))
            {
                return false;
            }
        }
    }

    async Task QueryAsync(Client client, InputContext context, long started)
    {
        try
        {
            // Caps the write plus the wait for a reply at 600 ms; Dispose also cancels it through
            // stopping.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);
            timeout.CancelAfter(600);
            var answer = new TaskCompletionSource<byte>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (gate)
            {
                if (disposed || !clients.Contains(client)) return;
                // Pending is set before the request is written, so a reply that arrives at once
                // finds it.
                client.Pending = answer;
            }
            var message = new byte[8];
            // The request is the window handle as 8 little-endian bytes, matching what ServeAsync
            // reads.
            BinaryPrimitives.WriteInt64LittleEndian(message, context.Foreground);
            await client.Pipe.WriteAsync(message, timeout.Token);
            NumericCiTrace.Mark("router-sent-request");
            var value = await answer.Task.WaitAsync(timeout.Token);
            var finished = Environment.TickCount64;
            // A reply of 1 counts only if the whole round trip from Read took 350 ms or less and
            // the window is still foreground. Started at 1000 and finished at 1360, it is stale.
            var fresh = value == 1 && finished - started <= 350 && NumericPeer.IsForeground(context.Foreground, client.Browser);
            NumericCiTrace.Mark(fresh ? "router-fresh-numeric" : value == 1 ? "router-stale-numeric" : "router-unknown");
            lock (gate)
            {
                if (disposed) return;
                var old = client.Positive;
                // Any answer that is not fresh clears the positive; ObservedAt stamps the answer
                // for the freshness checks in Read and Matches.
                client.Positive = fresh ? context : null;
                client.ObservedAt = finished;
                // A non-fresh answer pushes the next query for the same context 750 ms out.
                if (!fresh) client.NextQueryAt = finished + 750;
                client.Busy = false;
                client.Pending = null;
                // changed fires only when the cached positive actually changes.
                if (client.Positive != old) changed?.Invoke();
            }
        }
        catch (Exception ex) when (NumericPeer.ExpectedFailure(ex))
        {
            NumericCiTrace.Mark("router-query", ex);
            // A timeout or a pipe failure drops the client entirely rather than retrying on it.
            Disconnect(client);
        }
    }

    /// <summary>
    /// Cancelling stopping ends the listener and all reply loops; repeated calls return early.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            stopping.Cancel();
            foreach (var client in clients) client.Pipe.Dispose();
            clients.Clear();
        }
    }

    /// <summary>
    /// Holds one accepted host connection, the identity checked at accept time, the cached positive
    /// context with its time, throttling state, and the completion source for the one outstanding
    /// query.
    /// </summary>
    sealed class Client(NamedPipeServerStream pipe, NumericPeer.ProcessIdentity browser)
    {
        public readonly NamedPipeServerStream Pipe = pipe;
        public readonly NumericPeer.ProcessIdentity Browser = browser;
        public InputContext? Positive;
        public InputContext? LastQuery;
        public long ObservedAt;
        public long NextQueryAt;
        public bool Busy;
        public TaskCompletionSource<byte>? Pending;
    }
}

/// <summary>
/// A Native Messaging host started by Chrome for the known extension; it relays the router's queries to the browser.
/// </summary>
internal static class NumericBrowserHost
{
    const string Origin = "chrome-extension://EXTENSION_ID_PLACEHOLDER/";

    /// <summary>
    /// Returns false when the first argument is not an extension origin, leaving other argument
    /// handling to the caller. Otherwise it returns true with exit code 1 unless the session ends
    /// normally.
    /// </summary>
    public static bool TryRun(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args.Length == 0 || !args[0].StartsWith("chrome-extension://", StringComparison.Ordinal)) return false;
        NumericCiTrace.Mark("host-start");
        exitCode = 1;
        // Any other origin is treated as handled but fails with exit code 1.
        if (args[0] != Origin) return true;
        try
        {
            if (!NumericPeer.Installed(Environment.ProcessPath)) { NumericCiTrace.Mark("host-marker-missing"); return true; }
            // The host proceeds only when an ancestor process qualifies as the browser, and that
            // identity is later used for foreground checks.
            var browser = NumericPeer.BrowserAncestor(Environment.ProcessId);
            if (browser == null) { NumericCiTrace.Mark("host-browser-parent-rejected"); return true; }
            NumericCiTrace.Mark("host-browser-parent-confirmed");
            nint parent = 0;
            foreach (var value in args.Skip(1))
                if (value.StartsWith("--parent-window=", StringComparison.Ordinal))
                {
                    // NumberStyles.None accepts digits only, so a malformed value ends with exit
                    // code 1. If the argument is repeated the last one wins, and 0 means no window
                    // restriction.
                    if (!ulong.TryParse(value.AsSpan("--parent-window=".Length), NumberStyles.None, CultureInfo.InvariantCulture, out var raw)) return true;
                    parent = (nint)raw;
                }
            // Blocks until the session ends; a read failure rethrown by RunAsync leaves the exit
            // code at 1 when it is an expected failure.
            new Session(browser, parent).RunAsync().GetAwaiter().GetResult();
            exitCode = 0;
        }
        catch (Exception ex) when (NumericPeer.ExpectedFailure(ex))
        {
            NumericCiTrace.Mark("host-stop", ex);
        }
        return true;
    }

    sealed class Session(NumericPeer.ProcessIdentity browser, nint parentWindow)
    {
        readonly object gate = new();
        /// <summary>
        /// Serializes challenges so that only one is outstanding on standard output at a time.
        /// </summary>
        readonly SemaphoreSlim send = new(1);
        /// <summary>
        /// waiting and serial together tie a browser reply to the latest challenge.
        /// </summary>
        TaskCompletionSource<bool>? waiting;
        long serial;

        public async Task RunAsync()
        {
            using var cancellation = new CancellationTokenSource();
            await using var browserInput = Console.OpenStandardInput();
            await using var browserOutput = Console.OpenStandardOutput();
            using var v1 = new NativeChannel();
            using var v2 = new NativeChannel();
            // Both editions share standard output, and the send semaphore keeps their frames from
            // interleaving.
            var channels = Task.WhenAll(ConnectAsync("V1", v1, browserOutput, cancellation.Token), ConnectAsync("V2", v2, browserOutput, cancellation.Token));
            Exception? fatal = null;
            try
            {
                var length = new byte[4];
                // The first length byte is read alone so that a clean EOF ends the loop; the
                // remaining bytes use ReadExactlyAsync, which throws on truncation. The length is
                // read as little-endian.
                while (await browserInput.ReadAsync(length.AsMemory(0, 1)) > 0)
                {
                    await browserInput.ReadExactlyAsync(length.AsMemory(1));
                    var size = BinaryPrimitives.ReadInt32LittleEndian(length);
                    // Lengths outside 1 to 256 end the session.
                    if (size <= 0 || size > 256) break;
                    var payload = new byte[size];
                    await browserInput.ReadExactlyAsync(payload);
                    using var document = JsonDocument.Parse(payload, new JsonDocumentOptions { MaxDepth = 2 });
                    var root = document.RootElement;
                    // The message must be an object with exactly two properties, an integer id and
                    // a string kind; anything else ends the session.
                    if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count() != 2 || !root.TryGetProperty("id", out var idNode) || !idNode.TryGetInt64(out var id) || !root.TryGetProperty("kind", out var kindNode) || kindNode.ValueKind != JsonValueKind.String) break;
                    var kind = kindNode.GetString();
                    if (kind is not "numeric" and not "unknown") break;
                    NumericCiTrace.Mark(kind == "numeric" ? "browser-replied-numeric" : "browser-replied-unknown");
                    lock (gate)
                        if (waiting != null && id == serial) waiting.TrySetResult(kind == "numeric");
                }
            }
            catch (Exception ex) { fatal = ex; }
            // Cancels first and then disposes the channels so blocked pipe operations end, waits
            // for both connection loops, and finally rethrows any read failure with its original
            // stack.
            cancellation.Cancel();
            v1.Dispose();
            v2.Dispose();
            await channels;
            if (fatal != null) ExceptionDispatchInfo.Capture(fatal).Throw();
        }

        async Task ConnectAsync(string edition, NativeChannel channel, Stream output, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    using var pipe = new NamedPipeClientStream(".", NumericPeer.PipeName(edition), PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly, TokenImpersonationLevel.Identification);
                    // The pipe is registered before connecting so that Dispose in RunAsync can
                    // close an in-progress attempt.
                    channel.Set(pipe);
                    // Waits up to one second for the router; failures are traced and retried after
                    // 1.5 s.
                    await pipe.ConnectAsync(1000, token);
                    // Requests are served only after the router's identity for this edition checks
                    // out.
                    if (NumericPeer.TrustedServer(pipe, edition))
                    {
                        NumericCiTrace.Mark("host-connected-" + edition);
                        await ServeAsync(pipe, output, token);
                    }
                    else NumericCiTrace.Mark("host-rejected-router-" + edition);
                }
                catch (Exception ex) when (NumericPeer.ExpectedFailure(ex))
                {
                    NumericCiTrace.Mark("host-pipe-" + edition, ex);
                }
                if (!token.IsCancellationRequested)
                    try { await Task.Delay(1500, token); }
                    catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// Answers every 8-byte request with exactly one byte, which keeps the router's single
        /// pending answer paired with its request.
        /// </summary>
        async Task ServeAsync(NamedPipeClientStream pipe, Stream output, CancellationToken token)
        {
            var request = new byte[8];
            var answer = new byte[1];
            while (!token.IsCancellationRequested)
            {
                await pipe.ReadExactlyAsync(request, token);
                var window = (nint)BinaryPrimitives.ReadInt64LittleEndian(request);
                // When Chrome supplied a parent window, its top-level window must equal the
                // requested handle, and the browser must own the foreground window.
                var routed = (parentWindow == 0 || NumericPeer.TopLevel(parentWindow) == window) && NumericPeer.IsForeground(window, browser);
                NumericCiTrace.Mark(routed ? "host-window-matches" : "host-window-rejected");
                if (routed) routed = await AskBrowserAsync(window, output, token);
                // Foreground is rechecked after the browser replies, so focus lost during the wait
                // yields 0.
                var stillForeground = routed && NumericPeer.IsForeground(window, browser);
                answer[0] = stillForeground ? (byte)1 : (byte)0;
                await pipe.WriteAsync(answer, token);
            }
        }

        async Task<bool> AskBrowserAsync(nint window, Stream output, CancellationToken token)
        {
            await send.WaitAsync(token);
            try
            {
                // Rechecked after acquiring the semaphore, because an earlier challenge may have
                // held it for a while.
                if (!NumericPeer.IsForeground(window, browser)) return false;
                var reply = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                long id;
                lock (gate)
                {
                    // Incrementing serial under gate invalidates any earlier id.
                    id = ++serial;
                    waiting = reply;
                }
                try
                {
                    // The frame is a 4-byte little-endian length followed by UTF-8 JSON carrying
                    // kind "classify" and the id.
                    var payload = JsonSerializer.SerializeToUtf8Bytes(new { kind = "classify", id });
                    var frame = new byte[4 + payload.Length];
                    BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
                    payload.CopyTo(frame, 4);
                    await output.WriteAsync(frame, token);
                    await output.FlushAsync(token);
                    NumericCiTrace.Mark("host-sent-challenge");
                    // The browser gets 240 ms, well inside the router's 600 ms limit, and a
                    // timeout answers false.
                    return await reply.Task.WaitAsync(TimeSpan.FromMilliseconds(240), token);
                }
                catch (TimeoutException) { NumericCiTrace.Mark("host-challenge-timeout"); return false; }
                finally
                {
                    // waiting is cleared in every outcome so that no late reply can complete it.
                    lock (gate) waiting = null;
                }
            }
            finally { send.Release(); }
        }
    }

    /// <summary>
    /// Tracks the pipe ConnectAsync currently uses so Dispose can close it from RunAsync; after
    /// Dispose, Set throws instead of attaching a new pipe.
    /// </summary>
    sealed class NativeChannel : IDisposable
    {
        NamedPipeClientStream? stream;
        bool closed;

        public void Set(NamedPipeClientStream current)
        {
            lock (this)
            {
                if (closed) throw new ObjectDisposedException(nameof(NativeChannel));
                stream = current;
            }
        }

        public void Dispose()
        {
            lock (this)
            {
                closed = true;
                stream?.Dispose();
            }
        }
    }
}

/// <summary>
/// Fixed, path-free milestones for the isolated hosted browser bridge. Normal runs never create files,
/// so this diagnostic cannot observe or persist text outside its local CI test.
/// </summary>
internal static class NumericCiTrace
{
    /// <summary>
    /// Evaluated once, and true only when four environment variables all hold exact values,
    /// including a specific repository name.
    /// </summary>
    static readonly bool Enabled = Environment.GetEnvironmentVariable("IME_NUMERIC_CI_TRACE") == "1" &&
        Environment.GetEnvironmentVariable("GITHUB_ACTIONS") == "true" &&
        Environment.GetEnvironmentVariable("RUNNER_ENVIRONMENT") == "github-hosted" &&
        Environment.GetEnvironmentVariable("GITHUB_REPOSITORY") == "pelnono/ImeLayoutRouter";
    /// <summary>
    /// Deduplicates stage strings so that each is written once per process.
    /// </summary>
    static readonly HashSet<string> Seen = new(StringComparer.Ordinal);

    internal static void Mark(string stage, Exception? error = null)
    {
        if (!Enabled || Environment.GetEnvironmentVariable("RUNNER_TEMP") is not { } directory) return;
        // An error appends its type name and HResult as eight hex digits, which makes it a
        // distinct stage.
        if (error != null) stage += $" {error.GetType().Name} 0x{error.HResult:X8}";
        lock (Seen)
        {
            // Stops at 64 distinct stages; repeats and later stages are ignored.
            if (Seen.Count >= 64 || !Seen.Add(stage)) return;
            try
            {
                // Writes one file per process id in the runner temp directory, with each line
                // prefixed by UTC time.
                File.AppendAllText(Path.Combine(directory, $"imelayout-numeric-ci-{Environment.ProcessId}.txt"), $"{DateTime.UtcNow:HH:mm:ss.fff} {stage}{Environment.NewLine}");
            }
            catch (Exception ex) when (NumericPeer.ExpectedFailure(ex)) { }
        }
    }
}
