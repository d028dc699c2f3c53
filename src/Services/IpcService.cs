using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Alvofen.App.Services;

public sealed class IpcService : IDisposable
{
    private CancellationTokenSource? _cts;
    public event Action<string>? FileReceived;

    public void StartServer()
    {
        _cts = new CancellationTokenSource();
        // The loop runs on the thread pool; its task is never awaited, so faults are not observed.
        _ = Task.Run(() => ServerLoopAsync(_cts.Token));
    }

    private async Task ServerLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            try
            {
                // One instance is allowed, so a new pipe is created for each client after the
                // previous one is disposed.
                server = new NamedPipeServerStream("alvofen_ipc", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(token);

                var incoming = (await ReadMessageAsync(server, token)).Trim();
                if (incoming == "__alvofen_ping__")
                {
                    await WriteMessageAsync(server, "PONG", token);
                }
                else if (!string.IsNullOrWhiteSpace(incoming))
                {
                    await WriteMessageAsync(server, "OK", token);
                    // Reply "OK" is sent before the event is queued, so the sender's success does
                    // not mean the file was handled.
                    // Raised on the UI thread without waiting, so the pipe is answered and
                    // recreated before handlers run.
                    Application.Current?.Dispatcher.BeginInvoke(() => FileReceived?.Invoke(incoming));
                }
                else
                {
                    await WriteMessageAsync(server, "EMPTY", token);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from Dispose ends the loop; any other exception type also ends the
                // loop.
                break;
            }
            catch (IOException)
            {
                // Recreate the pipe on transient disconnect/reset.
            }
            finally
            {
                if (server != null)
                {
                    await server.DisposeAsync();
                }
            }
        }
    }

    /// <summary>
    /// Attempts to send payload to running instance over named pipe. Retries a few times
    /// to tolerate a brief race where the pipe is being created by the running instance.
    /// </summary>
    public static async Task<bool> TrySendAsync(string payload, int attempts = 10, int connectTimeoutMs = 500, int retryDelayMs = 150)
    {
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            try
            {
                await using var client = new NamedPipeClientStream(".", "alvofen_ipc", PipeDirection.InOut, PipeOptions.Asynchronous);
                await client.ConnectAsync(connectTimeoutMs);
                // The reply deadline is twice the connect timeout, e.g. 1000 ms for the default
                // 500 ms.
                using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(connectTimeoutMs * 2));
                await WriteMessageAsync(client, payload, cts.Token);
                var reply = await ReadMessageAsync(client, cts.Token);
                // Only "OK" counts as delivered; "EMPTY", "PONG" or any other reply returns false
                // without a retry.
                return reply == "OK";
            }
            catch when (attempt < attempts - 1)
            {
                await Task.Delay(retryDelayMs);
            }
            catch
            {
                return false;
            }
        }

        return false;
    }

    private static async Task WriteMessageAsync(Stream stream, string text, CancellationToken token)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // The four-byte length header uses the machine's byte order, and both ends of the pipe use
        // the same helper.
        var header = BitConverter.GetBytes(bytes.Length);
        await stream.WriteAsync(header, token);
        await stream.WriteAsync(bytes, token);
        await stream.FlushAsync(token);
    }

    private static async Task<string> ReadMessageAsync(Stream stream, CancellationToken token)
    {
        var header = new byte[4];
        await ReadExactAsync(stream, header, token);
        var length = BitConverter.ToInt32(header);
        // Zero, negative or over-one-million lengths read as an empty message, so the server
        // replies "EMPTY" without reading the body.
        if (length <= 0 || length > 1_000_000)
        {
            return "";
        }

        var buffer = new byte[length];
        await ReadExactAsync(stream, buffer, token);
        return Encoding.UTF8.GetString(buffer);
    }

    // Reads exactly buffer.Length bytes; loops until full because ReadAsync
    // is not guaranteed to fill the buffer in one call.
    private static async Task ReadExactAsync(Stream stream, byte[] buffer, CancellationToken token)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(offset), token);
            if (read == 0)
            {
                throw new IOException("Pipe closed before message was fully read.");
            }

            offset += read;
        }
    }

    public void Dispose()
    {
        _cts?.Cancel();
    }
}
