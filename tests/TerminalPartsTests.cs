using System;
using System.Threading;
using System.Threading.Tasks;
using Proxy.Mono.Host.EvvorioTerminalFrontendLib;
using Proxy.Mono.Utility.Streams;
using Proxy.Mono.Utility.Threading;
using Xunit;

namespace Tests
{
    public class CsiParserTests
    {
        [Fact]
        public void CompleteSequencesMatchTheirPatterns()
        {
            var (result, left) = CsiParser.Parse("\u001b[D");
            Assert.Equal(CsiResult.Success, result);
            Assert.True(CsiCommand.CursorLeftPattern.Matches(left));
            Assert.False(CsiCommand.CtrlLeftPattern.Matches(left));

            var (_, ctrlLeft) = CsiParser.Parse("\u001b[1;5D");
            Assert.True(CsiCommand.CtrlLeftPattern.Matches(ctrlLeft));

            var (_, position) = CsiParser.Parse("\u001b[24;80R");
            Assert.True(CsiCommand.CursorPosPattern.Matches(position));
            Assert.Equal((24, 80), (position.GetParamNum(0), position.GetParamNum(1)));

            var (_, delete) = CsiParser.Parse("\u001b[3~");
            Assert.True(CsiCommand.CursorDelPattern.Matches(delete));
            Assert.False(CsiCommand.CursorDelPattern.Matches(CsiParser.Parse("\u001b[2~").command));

            var (_, showCursor) = CsiParser.Parse("\u001b[?25h");
            Assert.Equal('?', showCursor.GetParamSymbol(0));
            Assert.Equal(25, showCursor.GetParamNum(1));
            Assert.Equal("\u001b[?25h", showCursor.ToString());
        }

        [Theory]
        [InlineData("", true)]
        [InlineData("\u001b", true)]
        [InlineData("\u001b[", true)]
        [InlineData("\u001b[12;", true)]
        [InlineData("x", false)]
        [InlineData("\u001bOD", false)]
        [InlineData("\u001b[1!2A", false)]
        public void IncompleteAndInvalidSequences(string sequence, bool incomplete)
        {
            Assert.Equal(incomplete ? CsiResult.Incomplete : CsiResult.Invalid, CsiParser.Parse(sequence).result);
        }
    }

    public class PrettyPrinterAndHistoryTests
    {
        [Fact]
        public void LongLinesWrapAtWordsInsideTheMargin()
        {
            var pp = new PrettyPrinter(16);
            pp.AppendLine("short");
            pp.AppendMargin(2);
            pp.AppendLine("one two three four five");
            pp.RemoveMargin(2);
            pp.AppendEmptyLine();
            Assert.Equal("short\r\n  one two three \r\n  four five \r\n\r\n", pp.ToString());
        }

        [Fact]
        public void MarginsStayInsideTheWidth()
        {
            var pp = new PrettyPrinter(10);
            Assert.Throws<ArgumentException>(() => pp.AppendMargin(10));
            Assert.Throws<ArgumentException>(() => pp.RemoveMargin(1));
            Assert.Throws<ArgumentException>(() => pp.SetMargin(-1));
            Assert.Throws<ArgumentNullException>(() => pp.AppendLine(""));
        }

        [Fact]
        public void HistoryMovesBetweenLinesAndEndsEmpty()
        {
            var history = new LineHistory();
            Assert.Equal("", history.GetPreviousLine());
            history.Add("first");
            history.Add("second");
            Assert.Equal("second", history.GetPreviousLine());
            Assert.Equal("first", history.GetPreviousLine());
            Assert.Equal("first", history.GetPreviousLine());
            Assert.Equal("second", history.GetNextLine());
            Assert.Equal("", history.GetNextLine());
            Assert.Equal("", history.GetNextLine());
            Assert.Equal("second", history.GetPreviousLine());
        }
    }

    public class RingBufferStreamTests
    {
        [Fact]
        public void WritesWrapAroundTheEndOfTheRing()
        {
            var ring = new RingBufferStream(8);
            ring.Write(new byte[] { 1, 2, 3, 4, 5, 6 }, 0, 6);
            var buffer = new byte[10];
            Assert.Equal(4, ring.Read(buffer, 0, 4));
            ring.Write(new byte[] { 7, 8, 9, 10, 11 }, 0, 5);
            Assert.Equal(7, ring.Length);
            Assert.Equal(7, ring.Read(buffer, 0, 10));
            Assert.Equal(new byte[] { 5, 6, 7, 8, 9, 10, 11 }, buffer[..7]);
            Assert.Equal(11, ring.Position);
        }

        [Fact]
        public async Task ReadsWaitForWritesAndWritesForReads()
        {
            var ring = new RingBufferStream(4);
            var buffer = new byte[4];
            var read = ring.ReadAsync(buffer, 0, 4);
            await Task.Delay(50);
            Assert.False(read.IsCompleted);
            ring.Write(new byte[] { 42 }, 0, 1);
            Assert.Equal(1, await read);

            // A write larger than the ring finishes once a reader makes room.
            var write = Task.Run(() => ring.Write(new byte[] { 1, 2, 3, 4, 5, 6 }, 0, 6));
            await Task.Delay(50);
            Assert.False(write.IsCompleted);
            Assert.Equal(4, ring.Read(buffer, 0, 4));
            await write;
            Assert.Equal(2, ring.Read(buffer, 0, 4));
            Assert.Equal(new byte[] { 5, 6 }, buffer[..2]);
        }

        [Fact]
        public async Task CancelReleasesBlockedOperations()
        {
            var ring = new RingBufferStream(2);
            var read = Task.Run(() => ring.Read(new byte[1], 0, 1));
            await Task.Delay(50);
            ring.CancelCurrentOperations();
            Assert.Equal(0, await read);
            Assert.Equal(0, await ring.ReadAsync(new byte[1], 0, 1));

            ring.ResetCancel();
            ring.Write(new byte[] { 1, 2 }, 0, 2);
            var write = Task.Run(() => ring.Write(new byte[] { 3 }, 0, 1));
            await Task.Delay(50);
            ring.CancelCurrentOperations();
            await write;
            Assert.Equal(2, ring.Length);

            // A write waiting on a full ring ends when its token is cancelled.
            ring.ResetCancel();
            using var token = new CancellationTokenSource(50);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ring.WriteAsync(new byte[] { 3 }, 0, 1, token.Token).WaitAsync(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public async Task ReadsTimeOut()
        {
            var ring = new RingBufferStream(4) { ReadTimeout = 50 };
            Assert.Throws<TimeoutException>(() => ring.Read(new byte[1], 0, 1));
            await Assert.ThrowsAsync<TimeoutException>(() => ring.ReadAsync(new byte[1], 0, 1));
        }
    }

    public class TaskExtensionsTests
    {
        [Fact]
        public async Task TimeoutAfterFaultsOnlyALateTask()
        {
            var never = new TaskCompletionSource<int>().Task;
            await Assert.ThrowsAsync<TimeoutException>(() => never.TimeoutAfter(TimeSpan.FromMilliseconds(50)));
            await Assert.ThrowsAsync<TimeoutException>(() => ((Task)never).TimeoutAfter(TimeSpan.Zero));

            var soon = Task.Delay(20).ContinueWith(_ => 7);
            Assert.Equal(7, await soon.TimeoutAfter(TimeSpan.FromSeconds(10)));

            // A task that faults in time passes its own exception on.
            var failing = Task.Delay(20).ContinueWith<int>(_ => throw new InvalidOperationException());
            await Assert.ThrowsAsync<InvalidOperationException>(() => failing.TimeoutAfter(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public async Task AttachStopsWaitingWhenTheTokenIsCancelled()
        {
            using var cancel = new CancellationTokenSource();
            var never = new TaskCompletionSource<int>().Task;
            var waiting = never.Attach(cancel.Token);
            cancel.Cancel();
            await Assert.ThrowsAsync<TaskCanceledException>(() => waiting);
            await Assert.ThrowsAsync<TaskCanceledException>(() => Task.CompletedTask.Attach(cancel.Token));

            Assert.Equal(3, await Task.FromResult(3).Attach(CancellationToken.None));
        }
    }
}
