/*
 * Exercises the wire layer in memory, with no sockets. CommandSerializer turns simulation commands
 * into JSON with a "cmd" tag and reads them back. WireText cleans relay text such as player names.
 * Frames writes and reads length-prefixed frames on a stream. Round trips are checked two ways: by
 * type, and by getting the same JSON when the result is serialized again. Failure paths are told
 * apart by exception type: an unknown command is not a malformed one, and a bad version is not a
 * truncated stream.
 */
using System.Text;
using System.Text.Json;
using CyvaNia.Net;
using CyvaNia.Sim.Commands;
using CyvaNia.Sim.Entities;

namespace CyvaNia.Tests;

public class NetTests
{
    [Fact]
    public void CommandSerializer_round_trips_commands_with_enums_lower_cased()
    {
        // The set includes a sum that is not exactly representable (0.1 + 0.2), a negative and a
        // fractional waypoint, integer-valued doubles and a nested wing order. Together they test
        // number formatting and nested objects as well as the command tags.
        SimCommand[] commands =
        [
            new SetHeadingCommand(1, 0.1 + 0.2),
            new SetDepthOrderCommand(2, DepthOrder.Periscope, 12.5),
            new SetFireModeCommand(1, "gun1", FireMode.Targeted),
            new SelectAmmoCommand(1, "gun1", AmmoKind.He),
            new SetMoveOrderCommand(3, [(1.5, -2.25), (7, 8)], 0.75, true),
            new LaunchWingCommand(4, "swordfish", 3, 1, WingOrder.Orbit(10, 20)),
            new RepairCommand(5),
        ];
        foreach (var command in commands)
        {
            var json = CommandSerializer.SerializeToJson(command);
            var back = CommandSerializer.Deserialize(json);
            Assert.IsType(command.GetType(), back);
            // Comparing the second serialization with the first shows that nothing was dropped or
            // reformatted on the way back; a reader that lost a field would write shorter JSON.
            Assert.Equal(json, CommandSerializer.SerializeToJson(back));
        }

        // Enum values must appear as lower-case strings under these keys in the joined output of
        // all seven commands.
        var all = string.Join("", commands.Select(CommandSerializer.SerializeToJson));
        Assert.Contains("\"order\":\"periscope\"", all);
        Assert.Contains("\"mode\":\"targeted\"", all);
        Assert.Contains("\"ammo\":\"he\"", all);
        Assert.Contains("\"order_kind\":\"orbit\"", all);
    }

    [Fact]
    public void CommandSerializer_writes_a_torpedo_route_only_when_there_is_one()
    {
        var routed = CommandSerializer.SerializeToJson(new FireTorpedoCommand(1, "tube1", 90, [(5, 6), (7.5, 8)]));
        var back = (FireTorpedoCommand)CommandSerializer.Deserialize(routed);
        // The integer waypoints written as 5 and 6 come back as the doubles 5.0 and 6.0.
        Assert.Equal([(5.0, 6.0), (7.5, 8.0)], back.Route!);

        // With an empty route, no "waypoints" key is written, and reading that JSON gives a null
        // Route rather than an empty list.
        var plain = CommandSerializer.SerializeToJson(new FireTorpedoCommand(1, "tube1", 90, []));
        Assert.DoesNotContain("waypoints", plain);
        Assert.Null(((FireTorpedoCommand)CommandSerializer.Deserialize(plain)).Route);
    }

    [Fact]
    public void CommandSerializer_reports_unknown_commands_apart_from_malformed_ones()
    {
        // An UnknownCommandException covers four cases: a command with no wire form (even on
        // write), an unrecognised cmd, a top-level value that is not an object, and an enum string
        // the reader does not accept. A known cmd that is missing a required field throws
        // KeyNotFoundException instead.
        Assert.Throws<UnknownCommandException>(() => CommandSerializer.SerializeToJson(new SetWindCommand(90)));
        Assert.Throws<UnknownCommandException>(() => CommandSerializer.Deserialize("{\"cmd\":\"warp\"}"));
        Assert.Throws<UnknownCommandException>(() => CommandSerializer.Deserialize("[1]"));
        Assert.Throws<UnknownCommandException>(() => CommandSerializer.Deserialize(
            "{\"cmd\":\"set_fire_mode\",\"vessel\":1,\"hardpoint\":\"g\",\"mode\":\"manual\"}"));
        Assert.Throws<KeyNotFoundException>(() => CommandSerializer.Deserialize("{\"cmd\":\"set_heading\",\"vessel\":1}"));
    }

    [Fact]
    public void WireText_cleans_relay_text()
    {
        // Leading and trailing whitespace is trimmed, and zero-width characters (U+200B, U+200D)
        // are removed.
        Assert.Equal("Bob Smith", WireText.PlayerName(" \t\u200BBob\u200D Smith \n"));
        // A control character and a line separator each become a plain space.
        Assert.Equal("A B C", WireText.PlayerName("A\u0007B\u2028C"));
        // If nothing printable is left, PlayerName returns null rather than an empty string.
        Assert.Null(WireText.PlayerName("\u200B\u2060 \n"));
        // A run of six combining marks on one base letter is cut to four.
        Assert.Equal("e" + new string('\u0301', 4), WireText.PlayerName("e" + new string('\u0301', 6)));
        // The emoji after 31 characters is dropped whole, so no half of its surrogate pair is left
        // behind.
        Assert.Equal(new string('x', 31), WireText.PlayerName(new string('x', 31) + "\U0001F600"));
        // A lone high surrogate is replaced by U+FFFD.
        Assert.Equal("A\uFFFDB", WireText.PlayerName("A\uD800B"));
        Assert.Equal("abcd", WireText.Clean("abcdef", 4));

        // IsClean accepts a complete surrogate pair. It rejects the same kinds of input that
        // PlayerName repairs, five combining marks, and null.
        Assert.True(WireText.IsClean("Bob \U0001F600"));
        Assert.False(WireText.IsClean("A\u0007"));
        Assert.False(WireText.IsClean("A\u200B"));
        Assert.False(WireText.IsClean("A\uD800"));
        Assert.False(WireText.IsClean("e" + new string('\u0301', 5)));
        Assert.False(WireText.IsClean(WireText.PlayerName("\u200B")));  // nothing survived: null
    }

    [Fact]
    public async Task Frames_write_and_read_back()
    {
        // Two frames are written back to back on one stream. The seed is ulong.MaxValue so the
        // largest unsigned value has to survive JSON, and one slot has a null name.
        var stream = new MemoryStream();
        var start = new StartMessage("m1", ulong.MaxValue, [new LobbySlot(0, "Bob", true), new LobbySlot(1, null, false)], 4, 1.5);
        await Frames.WriteAsync(stream, FrameType.Start, JsonSerializer.SerializeToUtf8Bytes(start, Frames.JsonOptions), default);
        await Frames.WriteAsync(stream, FrameType.Finish, JsonSerializer.SerializeToUtf8Bytes(new FinishMessage("won"), Frames.JsonOptions), default);

        var bytes = stream.ToArray();
        // The layout these reads assume: byte 0 is the version (1), byte 1 the frame type, bytes
        // 2–3 zero, bytes 4–5 the payload length high byte first, then the payload.
        var length = bytes[5] + (bytes[4] << 8);
        Assert.Equal(new byte[] { 1, (byte)FrameType.Start, 0, 0 }, bytes[..4]);
        Assert.Contains("\"tick_window\":4", Encoding.UTF8.GetString(bytes, 6, length));
        // The byte at 6 + length is the second frame's version, and the byte after it is its type.
        Assert.Equal(12, bytes[6 + length + 1]);

        stream.Position = 0;
        var frame = await Frames.ReadAsync(stream, default);
        var read = frame.Parse<StartMessage>();
        Assert.Equal((FrameType.Start, "m1", ulong.MaxValue, 4, 1.5), (frame.Type, read.MissionId, read.Seed, read.TickWindow, read.Speed));
        Assert.Equal(start.Slots, read.Slots);
        Assert.Equal("won", (await Frames.ReadAsync(stream, default)).Parse<FinishMessage>().Outcome);
        // After the two frames the stream is empty, so a third read fails with
        // EndOfStreamException instead of returning an empty frame.
        await Assert.ThrowsAsync<EndOfStreamException>(() => Frames.ReadAsync(stream, default));
    }

    [Fact]
    public async Task Frames_refuse_bad_version_oversize_and_truncation()
    {
        static Task<Frame> Read(params byte[] bytes) => Frames.ReadAsync(new MemoryStream(bytes), default);

        // A version byte of 2 is refused.
        await Assert.ThrowsAsync<UnsupportedFrameVersionException>(() => Read(2, 2, 0, 0, 0, 0));
        // Byte 3 is non-zero, which makes this a format error even though the length field of 1 is
        // small.
        await Assert.ThrowsAsync<FrameFormatException>(() => Read(1, 2, 0, 0x10, 0, 1));
        // The header announces 5 payload bytes but only 2 follow, so the read ends early with
        // EndOfStreamException.
        await Assert.ThrowsAsync<EndOfStreamException>(() => Read(1, 2, 0, 0, 0, 5, (byte)'{', (byte)'}'));
        // The size limit is also enforced on write: one byte over MaxPayloadLength is refused
        // before anything is sent.
        await Assert.ThrowsAsync<FrameFormatException>(() =>
            Frames.WriteAsync(new MemoryStream(), FrameType.Cmd, new byte[Frames.MaxPayloadLength + 1], default));
    }
}
