using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Launcher;

/// <summary>
/// Discord Rich Presence over the local pipe protocol (discord-ipc-0..9): no
/// SDK and no native library. Fire and forget: only the handshake reply is
/// checked.
/// </summary>
public sealed class DiscordPresence
{
    public const string AppId = "YOUR_DISCORD_APP_ID";
    const string LargeImage = "4final";
    const string DiscordInvite = "https://discord.gg/EXAMPLE";
    const string Website = "https://game.example/";
    static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(4);
    static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(1);    // Discord not running: do not spin

    readonly string _pipePrefix;
    /// <summary>
    /// Fixed at construction, so Discord's elapsed timer does not reset on reconnect.
    /// </summary>
    readonly long _start = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    readonly object _lock = new();
    NamedPipeClientStream? _pipe;
    (string Details, string State)? _wanted, _sent;
    bool _pumping, _closed;
    DateTime _retryAt;
    int _nonce;

    public DiscordPresence(string pipePrefix = "discord-ipc-") => _pipePrefix = pipePrefix;

    /// <summary>
    /// Newest wins: one pump task coalesces every change to one update per
    /// MinInterval and never queues a backlog.
    /// </summary>
    public void Set(string details, string state)
    {
        lock (_lock)
        {
            if (_closed) return;
            _wanted = (details, state);
            // A running pump will pick up the new _wanted, so no second task is started.
            if (_pumping) return;
            _pumping = true;
        }
        _ = Task.Run(PumpAsync);
    }

    public void Close()
    {
        lock (_lock)
        {
            _closed = true;
            _pipe?.Dispose();
            _pipe = null;
        }
    }

    async Task PumpAsync()
    {
        while (true)
        {
            (string Details, string State) item;
            lock (_lock)
            {
                // Clearing _pumping under the same lock that Set uses means a Set arriving after
                // this check starts a new pump rather than being lost. A state wanted during the
                // retry window waits for the next Set after it.
                if (_wanted is null || _closed || _wanted == _sent || DateTime.UtcNow < _retryAt)
                {
                    _pumping = false;
                    return;
                }
                item = _wanted.Value;
            }
            bool sent = false;
            try { sent = await SendAsync(item.Details, item.State); }
            catch (Exception)
            {
                // Drop also clears _sent, so after reconnecting the same state is sent again.
                Drop();   // the next state retries on a new pipe
            }
            if (sent) _sent = item;
            // The delay follows every attempt, failed or not, which spaces updates at least
            // MinInterval apart.
            await Task.Delay(MinInterval);
        }
    }

    async Task<bool> SendAsync(string details, string state)
    {
        var pipe = _pipe ?? await ConnectAsync();
        if (pipe is null) return false;
        // Every request carries a fresh nonce: 1, 2, 3...
        await WriteFrameAsync(pipe, 1, ActivityJson(Environment.ProcessId, details, state, _start, $"{++_nonce}"));
        // Read the ack here, from the pump.
        await ReadFrameAsync(pipe);
        return true;
    }

    /// <summary>
    /// Handshake on the first pipe index that answers. When none of the ten
    /// does, probing pauses for RetryAfter.
    /// </summary>
    async Task<NamedPipeClientStream?> ConnectAsync()
    {
        if (DateTime.UtcNow < _retryAt) return null;
        // Pipes discord-ipc-0 to 9 are tried in order. Each gets a 50 ms connect wait plus up to 2
        // s per handshake frame.
        for (var index = 0; index < 10; index++)
        {
            NamedPipeClientStream pipe = new(".", _pipePrefix + index, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await pipe.ConnectAsync(50);
                await WriteFrameAsync(pipe, 0, JsonSerializer.Serialize(new { v = 1, client_id = AppId }));
                var (opcode, _) = await ReadFrameAsync(pipe);
                // The handshake reply must arrive with opcode 1, the same opcode used for
                // commands. Anything else counts as a refusal and the next index is tried.
                if (opcode != 1)
                    throw new IOException("Discord refused the handshake.");
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException)
            {
                await pipe.DisposeAsync();
                continue;
            }
            lock (_lock)
            {
                // Close may have run while connecting; the new pipe is disposed rather than
                // stored.
                if (_closed) { pipe.Dispose(); return null; }
                _pipe = pipe;
            }
            return pipe;
        }
        // The retry window also makes the pump stop at its next check until the window passes.
        _retryAt = DateTime.UtcNow + RetryAfter;
        return null;
    }

    void Drop()
    {
        lock (_lock) { _pipe?.Dispose(); _pipe = null; _sent = null; }
    }

    /// <summary>The wire frame: opcode and length as little-endian int32s, then UTF-8 JSON.</summary>
    public static byte[] Frame(int opcode, string json)
    {
        var payload = Encoding.UTF8.GetBytes(json);
        // An 8-byte header precedes the payload: a 13-byte payload gives a 21-byte frame with 13
        // in the length field.
        var frame = new byte[8 + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, opcode);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), payload.Length);
        payload.CopyTo(frame, 8);
        return frame;
    }

    public static string ActivityJson(int pid, string details, string state, long start, string nonce) =>
        JsonSerializer.Serialize(new
        {
            cmd = "SET_ACTIVITY",
            args = new
            {
                pid,
                activity = new
                {
                    details,
                    state,
                    timestamps = new { start },
                    assets = new { large_image = LargeImage },
                    buttons = new[]
                    {
                        new { label = "Discord", url = DiscordInvite },
                        new { label = "Website", url = Website },
                    },
                },
            },
            nonce,
        });

    static async Task WriteFrameAsync(Stream pipe, int opcode, string json)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        await pipe.WriteAsync(Frame(opcode, json), timeout.Token);
        await pipe.FlushAsync(timeout.Token);
    }

    public static async Task<(int Opcode, string Json)> ReadFrameAsync(Stream pipe)
    {
        // Each frame gets 2 s. Expiry raises OperationCanceledException, which ConnectAsync skips
        // past and the pump treats as a dropped pipe.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        var header = new byte[8];
        // A pipe closed mid-frame throws EndOfStreamException, an IOException.
        await pipe.ReadExactlyAsync(header, timeout.Token);
        int opcode = BinaryPrimitives.ReadInt32LittleEndian(header);
        int length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
        // Caps the body at 1 MiB so a corrupt length cannot force a huge allocation.
        if (length is < 0 or > 1048576) throw new IOException("Bad Discord frame.");
        var body = new byte[length];
        await pipe.ReadExactlyAsync(body, timeout.Token);
        return (opcode, Encoding.UTF8.GetString(body));
    }
}
