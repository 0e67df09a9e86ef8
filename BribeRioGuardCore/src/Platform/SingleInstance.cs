/*
 * Keeps one running instance per user and hands it the paths from later launches over a named
 * pipe. A new launch calls TrySend first. If no instance answers, it calls Listen instead. The
 * listener loop serves one client per iteration: it reads the text to the end, splits it into
 * paths, filters them and passes the rest to the callback. Dispose cancels the shared token, which
 * stops the loop.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;

namespace BribeRio.Guard.Core.Platform;

/// <summary>Per-user single instance: a named pipe client forwards paths to the running instance, which scans
/// straight away.</summary>
public sealed class SingleInstance : IDisposable
{
    private readonly string _name;
    private readonly CancellationTokenSource _stop = new();

    public SingleInstance(string? name = null) => _name = name ?? DefaultName();

    /// <summary>
    /// The user's SID keys the pipe name, so different users on one machine never share a pipe.
    /// </summary>
    public static string DefaultName() =>
        "BribeRioGuard-" + (WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName);

    /// <summary>Connect within the timeout and send the paths. False when no listener exists (caller becomes primary).</summary>
    public bool TrySend(IReadOnlyList<string> paths, int timeoutMs = 700)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", _name, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            client.Connect(timeoutMs);
            // Paths are made absolute here because the listener checks them against its own
            // working directory.
            var bytes = Encoding.UTF8.GetBytes(string.Join("\n", paths.Select(Path.GetFullPath)));
            client.Write(bytes);
            client.Flush();
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Run on a background task until Dispose. Received paths are capped at 1000; non-existent ones are dropped.</summary>
    public void Listen(Action<IReadOnlyList<string>> onPaths)
    {
        var token = _stop.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                // An IOException on a connection is followed by a 200 ms pause and a new pipe, so
                // one bad client does not end the loop.
                try
                {
                    // Only one server instance exists at a time, so a sender arriving between
                    // iterations waits inside Connect or times out.
                    await using var server = new NamedPipeServerStream(
                        _name, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(token);
                    using var reader = new StreamReader(server, Encoding.UTF8);
                    // The read ends only when the sender disposes its stream.
                    var raw = await reader.ReadToEndAsync(token);
                    // Blank entries and entries of 32000 characters or more are dropped first, and
                    // the 1000 cap counts only the paths that remain.
                    var paths = raw.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Where(p => p.Length < 32000 && (File.Exists(p) || Directory.Exists(p)))
                        .Take(1000).ToList();
                    // The callback runs on a thread-pool thread, not the caller's thread.
                    if (paths.Count > 0) onPaths(paths);
                }
                catch (OperationCanceledException) { break; }
                catch (IOException) { await Task.Delay(200, CancellationToken.None); }
            }
        }, token);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _stop.Dispose();
    }
}
