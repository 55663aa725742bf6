// Stand-in for Chrome with the extension: it puts its window in front on the stand-in desktop, starts the given
// executable as Chrome starts a native messaging host, and answers each classify frame for the focused field.
// Its input lines: numeric or text focus such a field, away puts another process's window in front, back its own.
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text.Json;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: chrome <path of the built NumericBrowser>");
    return 2;
}
var desktop = Path.Combine(Path.GetTempPath(), "numeric-desktop");
var window = (nint)Environment.ProcessId << 4;
var numeric = false;
// The file is replaced whole, so the router never reads it half written.
void Front(nint handle, int owner)
{
    File.WriteAllText(desktop + ".new", $"{handle} {owner}");
    File.Move(desktop + ".new", desktop, true);
}
Front(window, Environment.ProcessId);
var start = new ProcessStartInfo(args[0], ["chrome-extension://EXTENSION_ID_PLACEHOLDER/", $"--parent-window={window}"])
{
    RedirectStandardInput = true,
    RedirectStandardOutput = true,
};
using var host = Process.Start(start)!;
var answers = Task.Run(async () =>
{
    var frames = host.StandardOutput.BaseStream;
    var replies = host.StandardInput.BaseStream;
    var length = new byte[4];
    try
    {
        while (await frames.ReadAsync(length.AsMemory(0, 1)) > 0)
        {
            await frames.ReadExactlyAsync(length.AsMemory(1));
            var frame = new byte[BinaryPrimitives.ReadInt32LittleEndian(length)];
            await frames.ReadExactlyAsync(frame);
            var id = JsonDocument.Parse(frame).RootElement.GetProperty("id").GetInt64();
            var reply = JsonSerializer.SerializeToUtf8Bytes(new { id, kind = numeric ? "numeric" : "unknown" });
            BinaryPrimitives.WriteInt32LittleEndian(length, reply.Length);
            await replies.WriteAsync(length);
            await replies.WriteAsync(reply);
            await replies.FlushAsync();
        }
    }
    // The host may end while an answer is on its way.
    catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
});
while (Console.ReadLine() is { } line)
    switch (line.Trim())
    {
        case "numeric": numeric = true; break;
        case "text": numeric = false; break;
        case "away": Front(window + 1, 1); break;
        case "back": Front(window, Environment.ProcessId); break;
    }
host.StandardInput.Close();
await host.WaitForExitAsync();
await answers;
File.Delete(desktop);
return host.ExitCode;
