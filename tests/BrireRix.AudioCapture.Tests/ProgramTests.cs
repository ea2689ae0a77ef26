/*
 * The request loop as Program joins it to the service: requests read from a byte stream, whole or
 * split, each answered by one reply.
 */
namespace BrireRix.AudioCapture.Tests;

public class ProgramTests
{
    [Fact]
    public void SplitRequest_IsAnsweredOnceWhenComplete()
    {
        using var helper = new HelperPipes();
        var request = FrameCodec.EncodeControl("{\"type\":\"stats\"}", 0);

        helper.Send(request[..10]);
        Assert.False(helper.TryNext(TimeSpan.FromMilliseconds(200), out _));
        helper.Send(request[10..]);

        var reply = helper.NextControl();
        Assert.Equal("stats", reply.GetProperty("type").GetString());
        Assert.True(reply.GetProperty("ok").GetBoolean());
        Assert.Equal(0, reply.GetProperty("frames").GetInt64());
    }

    [Fact]
    public void UnknownType_IsRefusedAndNextRequestAnswered()
    {
        using var helper = new HelperPipes();

        var refused = helper.Request("{\"type\":\"bogus\"}");
        Assert.Equal("bogus", refused.GetProperty("type").GetString());
        Assert.False(refused.GetProperty("ok").GetBoolean());
        Assert.Contains("bogus", refused.GetProperty("error").GetString());

        Assert.Equal("reset_stats", helper.Request("{\"type\":\"reset_stats\"}").GetProperty("type").GetString());
    }
}
