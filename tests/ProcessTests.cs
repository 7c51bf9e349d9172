/*
 * Tests of StartProcessWithBufferCapture, which starts a process and buffers its standard output
 * and standard error apart. The tests run sh, echo and true, so they need a Unix shell. They check
 * whole-stream reads, ReadLine across both streams, Dispose right after exit, and
 * GetBytesAvailable's refusal of a reader that has no pipe.
 */
using System.Diagnostics;
using BelroMex.General;
using Xunit;

public class ProcessTests
{
    [Fact]
    public void CaptureGivesEachStreamsOutput()
    {
        using var buffer = new ProcessStartInfo("sh", "-c \"echo out; echo err >&2\"").StartProcessWithBufferCapture();
        Assert.True(buffer.WaitForProcessExit(10000));
        Assert.Equal("out\n", buffer.GetStdOut());
        Assert.Equal("err\n", buffer.GetStdErr());
    }

    [Fact]
    public void CaptureOfAProcessThatExitsAtOnceEnds()
    {
        // A process that exits at once is started 20 times, and every run must still end and give
        // its full line.
        for (int i = 0; i < 20; i++)
        {
            using var buffer = new ProcessStartInfo("echo", "done").StartProcessWithBufferCapture();
            Assert.True(buffer.WaitForProcessExit(5000));
            Assert.Equal("done\n", buffer.GetStdOut());
        }
    }

    [Fact]
    public void DisposeRightAfterTheProcessEndsWaitsForTheReader()
    {
        for (int i = 0; i < 10; i++)
        {
            var buffer = new ProcessStartInfo("true").StartProcessWithBufferCapture();
            buffer.Process.WaitForExit();
            buffer.Dispose();
            // After Dispose, WaitForProcessExit with a zero timeout returns true at once.
            Assert.True(buffer.WaitForProcessExit(0));
        }
    }

    [Fact]
    public async Task ReadLineReturnsEachLineInOrderThenNull()
    {
        using var buffer = new ProcessStartInfo("sh", "-c \"echo first; echo second; sleep 0.5; echo third >&2\"").StartProcessWithBufferCapture();

        // ReadLine takes lines from both streams in arrival order, drops the newline and tags each
        // line with its stream, then returns null once the process has ended.
        var first = await buffer.ReadLine(5000);
        var second = await buffer.ReadLine(5000);
        var third = await buffer.ReadLine(5000);

        Assert.Equal(("first", StreamTypeID.StdOut), (first.Text, first.StreamType));
        Assert.Equal(("second", StreamTypeID.StdOut), (second.Text, second.StreamType));
        Assert.Equal(("third", StreamTypeID.StdErr), (third.Text, third.StreamType));
        Assert.Null(await buffer.ReadLine(500));
    }

    [Fact]
    public async Task ReadLineAfterGetStdOutGivesTheNextLine()
    {
        using var buffer = new ProcessStartInfo("sh", "-c \"echo one; sleep 0.5; echo two\"").StartProcessWithBufferCapture();
        // Waiting until stdout has data makes GetStdOut return only "one\n", since two is written
        // half a second later.
        Assert.True(SpinWait.SpinUntil(() => buffer.StdOutHasDataWaiting, 5000));
        Assert.Equal("one\n", buffer.GetStdOut());
        // ReadLine then gives the next line, not the one GetStdOut already took.
        Assert.Equal("two", (await buffer.ReadLine(5000))?.Text);
    }

    [Fact]
    public void GetBytesAvailableRefusesAReaderWithoutAPipe()
    {
        // GetBytesAvailable works only on a reader over a pipe, and a StringReader gets an
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => new StringReader("text").GetBytesAvailable());
    }

    [Fact]
    public void CreateConsoleRuns()
    {
        ConsoleExtensions.CreateConsole();
    }
}
