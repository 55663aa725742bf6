// Chrome starts this executable as its native messaging host; any other start runs the router.
if (NumericBrowserHost.TryRun(args, out var exitCode)) return exitCode;

using var wake = new SemaphoreSlim(0);
var bridge = NumericBrowserBridge.CreateIfInstalled(() => wake.Release());
if (bridge == null)
{
    Console.Error.WriteLine("The browser bridge is not installed.");
    return 1;
}
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.Cancel();
};
bool? shown = null;
while (!stop.IsCancellationRequested)
{
    var context = new InputContext(NumericPeer.GetForegroundWindow());
    var numeric = bridge.Read(context) && bridge.Matches(context);
    if (numeric != shown) Console.WriteLine((shown = numeric).Value ? "numeric" : "not numeric");
    // The bridge trusts an answer for 150 ms and queries at most every 90 ms, so the field is looked at
    // again after 50 ms, or at once when the bridge reports a change.
    try { await wake.WaitAsync(50, stop.Token); }
    catch (OperationCanceledException) { }
}
bridge.Dispose();
return 0;
