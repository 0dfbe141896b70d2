/*
 * Plays the Discord side of the local IPC pipe. It checks that DiscordPresence connects, sends a
 * handshake frame carrying its client id, and after a READY reply sends a SET_ACTIVITY command
 * with the given details and state. Frames are read and written with the class's own
 * ReadFrameAsync and Frame helpers.
 */
using System.IO.Pipes;
using System.Text.Json;

namespace Launcher.Tests;

public class DiscordPresenceTests
{
    [Fact]
    public async Task Set_shakes_hands_with_the_client_id_then_sends_the_activity()
    {
        // A unique prefix keeps the test clear of a real Discord pipe and of parallel runs. The
        // server listens on the prefix plus 0, the name the client connects to.
        var prefix = $"talvolio-test-{Guid.NewGuid():N}-";
        await using var discord = new NamedPipeServerStream(prefix + "0", PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // Waiting for a connection starts before Set, so the pipe is already listening when the
        // client tries to connect.
        var connected = discord.WaitForConnectionAsync();
        var presence = new DiscordPresence(prefix);
        try
        {
            presence.Set("In the launcher", "Updating 42%");
            await connected.WaitAsync(TimeSpan.FromSeconds(10));

            var (opcode, json) = await DiscordPresence.ReadFrameAsync(discord);
            using (var hello = JsonDocument.Parse(json))
            {
                Assert.Equal(0, opcode);
                Assert.Equal(DiscordPresence.AppId, hello.RootElement.GetProperty("client_id").GetString());
            }
            // Answers the handshake with a READY frame of opcode 1 before the activity frame is
            // read.
            await discord.WriteAsync(DiscordPresence.Frame(1, """{"evt":"READY"}"""));

            (opcode, json) = await DiscordPresence.ReadFrameAsync(discord);
            using var command = JsonDocument.Parse(json);
            var activity = command.RootElement.GetProperty("args").GetProperty("activity");
            Assert.Equal(1, opcode);
            Assert.Equal("SET_ACTIVITY", command.RootElement.GetProperty("cmd").GetString());
            Assert.Equal(("In the launcher", "Updating 42%"),
                (activity.GetProperty("details").GetString(), activity.GetProperty("state").GetString()));
        }
        finally
        {
            // Close runs even when an assert fails, so the client does not keep the pipe open
            // after the test.
            presence.Close();
        }
    }
}
