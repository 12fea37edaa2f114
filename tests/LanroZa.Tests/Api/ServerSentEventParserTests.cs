/*
 * Feeds the server-sent-event parser from a pipe written in timed bursts and from a fixed memory
 * stream, then checks which events come out. A background task drains ReadAllAsync into a list
 * while the test writes. The enumeration has to end on its own, either on the idle timeout or at
 * end of stream, for the awaits here to complete.
 */
namespace LanroZa.Tests.Api;

using System.IO.Pipelines;
using System.Text;
using LanroZa.Core.Api;
using Xunit;

public class ServerSentEventParserTests
{
    [Fact]
    public async Task KeepAlivesHoldTheStreamOpenAndSilenceEndsIt()
    {
        var pipe = new Pipe();
        var idle = TimeSpan.FromSeconds(3);
        // PipeWriter.WriteAsync flushes each chunk to the reader at once, so the parser sees the
        // same timing as the writes.
        async Task Write(string text) => await pipe.Writer.WriteAsync(Encoding.UTF8.GetBytes(text));

        var events = new List<ServerSentEvent>();
        var reading = Task.Run(async () =>
        {
            await foreach (var ev in ServerSentEventParser.ReadAllAsync(pipe.Reader.AsStream(), idle)) events.Add(ev);
        });

        await Write("event: change\ndata: {\"cursor\":1}\n\n");
        // Six gaps of 0.6 s outlast the idle timeout only if the comments fail to reset it.
        for (int i = 0; i < 6; i++)
        {
            await Task.Delay(600);
            await Write(": keepalive\n");
        }
        await Write("data: first\r\ndata: second\n\n");
        // Half an event, then silence: the enumeration ends without an error and drops it.
        await Write("event: pairing\ndata: {}\n");

        // The 30-second cap turns a parser that never ends on silence into a test failure rather
        // than a hang.
        await reading.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal(2, events.Count);
        Assert.Equal(new ServerSentEvent("change", "{\"cursor\":1}"), events[0]);
        // The second event has no event line, so it takes the name message. Its two data lines,
        // one ended by CRLF and one by LF, are joined with a single newline.
        Assert.Equal(new ServerSentEvent("message", "first\nsecond"), events[1]);
    }

    [Fact]
    public async Task EndOfStreamEndsTheEnumeration()
    {
        var stream = new MemoryStream(Encoding.UTF8.GetBytes("data: only\n\n: bye\n"));
        var events = new List<ServerSentEvent>();
        await foreach (var ev in ServerSentEventParser.ReadAllAsync(stream, TimeSpan.FromSeconds(30))) events.Add(ev);
        // The trailing comment line yields no event, and end of stream ends the loop well before
        // the 30-second idle limit.
        Assert.Equal([new ServerSentEvent("message", "only")], events);
    }
}
