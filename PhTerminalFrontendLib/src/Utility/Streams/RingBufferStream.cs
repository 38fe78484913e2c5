using Nito.AsyncEx;
using Proxy.Mono.Utility.Threading;
using Proxy.Mono.Utility.EvvorioLog;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Proxy.Mono.Utility.Streams
{
    /// <summary>
    /// A stream that acts similarly to node.js's javascript stream.
    /// 
    /// This Stream doe not slide backwards with writes (it is a position based stream).
    /// Note:  This means it is not a retangular stream like you would probably expect.
    /// Note 2:  This stream can only be advanced buy reads.
    /// 
    /// Note:  Experimental. If we wanted a stream that has random access and would
    ///     cover long files we would need to create random acess wrapper arounds, index
    ///     and a periodic ring filler around the actual memory stream. 
    /// Note 2:  Because of the above this stream seems to be suited for large memory dumps.
    /// </summary>
    internal class RingBufferStream : Stream
    {
        public const int DefaultCapacity = 4096;

        /// <summary>
        /// Invariants: 0 &lt;= currentSize &lt;= ringCapacity, and rpos and wpos stay in [0,
        /// ringCapacity). rpos equals wpos both when empty and when full, so only currentSize tells
        /// those states apart.
        /// </summary>
        private int ringCapacity;
        private byte[] ring;

        private int currentSize;

        private int rpos;
        private int wpos;

        /// <summary>
        /// Counts every byte ever read; Position returns it, and writes never move it.
        /// </summary>
        private long streamReadPosition;

        // Synchronization primitives
        //       We could use bare TCS (TaskCompletionSource), but are lazy enough to minimize wheel 
        //              reinvention. These classes eventually use TCS anyways, and lets us solve some
        //              bugs that require more complex primitives.
        private AsyncManualResetEvent dataWrittenEventAsync;
        /// <summary>
        /// Each sync event has an async twin, and both are always set or reset together. Readers
        /// and writers may mix Read with ReadAsync and Write with WriteAsync.
        /// </summary>
        private AsyncManualResetEvent dataReadEventAsync;
        private AsyncManualResetEvent bufferIsEmptyEventAsync;
        private AsyncManualResetEvent cancellationEventAsync;

        /// <summary>
        /// Auto-reset: each Set wakes one blocked synchronous waiter. The async twin is
        /// manual-reset and is reset by the woken waiter.
        /// </summary>
        private AutoResetEvent dataWrittenEvent;
        private AutoResetEvent dataReadEvent;
        private ManualResetEvent bufferIsEmptyEvent;
        /// <summary>
        /// Manual-reset: once set, it stays set until ResetCancel, so every later blocking wait
        /// returns at once.
        /// </summary>
        private EventWaitHandle cancellationEvent;

        /// <summary>
        /// Timeout.Infinite is -1, so reads wait without limit until ReadTimeout is set.
        /// </summary>
        private int readTimeout = Timeout.Infinite;

        // Lock
        // Monitor class would actually trow an exception if another thread tried 
        //  to unlock this. We are not using it like that but the lock exists anyways
        //  at the moment.
        private object thisLock = new object(); 

        // stuff on top to progress things
        public RingBufferStream(int capacity) {

            Log.WriteInfo("RingBufferStream Created with capacity: {0}", capacity);
            ringCapacity = capacity;
            // capacity must be positive. A negative value fails in the allocation, and with zero
            // no byte can ever be written.
            ring = new byte[ringCapacity];
            currentSize = 0; 
            rpos = 0;
            wpos = 0;
            streamReadPosition = 0;

            readTimeout = Timeout.Infinite;

            // Async
            dataWrittenEventAsync = new AsyncManualResetEvent(false);
            dataReadEventAsync = new AsyncManualResetEvent(false);
            bufferIsEmptyEventAsync = new AsyncManualResetEvent(true);  // This queue is initialized empty
            cancellationEventAsync = new AsyncManualResetEvent(false);

            // Sync
            dataWrittenEvent = new AutoResetEvent(false);
            dataReadEvent = new AutoResetEvent(false);
            bufferIsEmptyEvent = new ManualResetEvent(true);  // This queue is initialized empty
            cancellationEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        }

        public override bool CanRead {
            get {
                return true;
            }
        }

        public override bool CanSeek {
            get {
                return false;
            }
        }

        public override bool CanWrite {
            get {
                return true;
            }
        }

        public override void Flush() {
            // WaitAny returns index 1 only for cancellation. With no reader and no cancellation
            // this waits without limit.
            if (WaitHandle.WaitAny(new WaitHandle[] { bufferIsEmptyEvent, cancellationEvent}) == 1) {
                Log.WriteInfo("Flush cancelled ( currentSize={0} )", currentSize);
            }
            else if (currentSize != 0) {
                Log.WriteDebug(VerbosityLevel.HIGH, "Flush finished ( currentSize={0} )", currentSize);
            }
        }

        public void Flush(int millisecondsTimeout) {
            // A timeout is only logged; the caller cannot tell whether the buffer drained.
            int operationResult = WaitHandle.WaitAny(new WaitHandle[] { bufferIsEmptyEvent, cancellationEvent }, millisecondsTimeout);
            if (operationResult == WaitHandle.WaitTimeout) {
                Log.WriteInfo("Flush timed out ( currentSize={0} )", currentSize);
            }
            else if (operationResult == 1) {
                Log.WriteInfo("Flush cancelled ( currentSize={0} )", currentSize);
            }
            else if (currentSize != 0) {
                Log.WriteDebug(VerbosityLevel.HIGH, "Flush finished ( currentSize={0} )", currentSize);
            }

        }

        public override async Task FlushAsync(System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) {
            var flushTask = bufferIsEmptyEventAsync.WaitAsync().Attach(cancellationToken);
            var completedTask = await Task.WhenAny(flushTask, cancellationEventAsync.WaitAsync());
            if (completedTask == flushTask) {
                // Token cancellation surfaces here as TaskCanceledException.
                await flushTask;
                Log.WriteDebug(VerbosityLevel.HIGH, "FlushAsync finished ( currentSize={0} )", currentSize);
            }
            else {
                Log.WriteInfo("FlushAsync cancelled ( currentSize={0} )", currentSize);
            }

        }

        public override long Length {
            get {
                // Length is the unread byte count, not the total ever written.
                lock (thisLock) {
                    return currentSize;
                }
            }
        }

        public override long Position {
            get {
                lock (thisLock) {
                    return streamReadPosition;
                }
            }
            set {
                throw new NotImplementedException();
            }
        }

        public override int ReadTimeout {
            get {
                lock (thisLock) {
                    return readTimeout;
                }
            }
            set {
                lock (thisLock) {
                    readTimeout = value;
                }
            }
        }

        /// <summary>
        /// A return of 0 also means cancellation, which callers see the same as end of stream.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) {
            if (count == 0) {
                return 0;
            }

            // The timeout applies to each wait separately, so a read that loses data to another
            // reader can wait longer in total.
            int timeout = ReadTimeout;
            Monitor.Enter(thisLock);

            // A loop, not an if: another reader may take the data between the wakeup and getting
            // the lock back.
            while (currentSize == 0) {
                // unlock so that any writing can happen
                Monitor.Exit(thisLock);

                // See if data is available
                int operationResult = WaitHandle.WaitAny(new WaitHandle[] { dataWrittenEvent, cancellationEvent }, timeout);

                // wait for the data
                if (operationResult == WaitHandle.WaitTimeout) {
                    Log.WriteDebug(VerbosityLevel.HIGH, "RingBuffer stream reading timeout.");
                    // The lock is not held here; it was released before the wait.
                    throw new TimeoutException("RingBuffer stream reading timeout.");
                }
                else if (operationResult == 1) {
                    Log.WriteInfo("Read cancelled ( currentSize={0} )", currentSize);
                    return 0;
                }
                // Re-acquire before re-checking currentSize, since ReadInternal needs the lock.
                Monitor.Enter(thisLock);
            } // continue with available data

            // Returns between 1 and count bytes, never more than the buffer holds.
            int result = ReadInternal(buffer, offset, count);
            Monitor.Exit(thisLock);
            return result;
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) {
            if (count == 0) {
                return 0;
            }

            int timeout = ReadTimeout;
            // Monitor is tied to a thread, so the lock is never held across an await. Each Enter
            // is matched by an Exit before the next await.
            Monitor.Enter(thisLock);

            while (currentSize == 0) {
                // unlock so that any writing can happen
                Monitor.Exit(thisLock);

                // See if data is available
                try {
                    // A ReadTimeout of -1 becomes -1 ms, which the timer in TimeoutAfter treats as
                    // never firing. A ReadTimeout of 0 faults at once, so an empty buffer throws
                    // TimeoutException.
                    Task dataWrittenEventTask = dataWrittenEventAsync.WaitAsync().TimeoutAfter(TimeSpan.FromMilliseconds(timeout)).Attach(cancellationToken);
                    Task cancelTask = cancellationEventAsync.WaitAsync();

                    // wait for the data
                    Task completedTask = await Task.WhenAny(dataWrittenEventTask, cancelTask);
                    if (completedTask == cancelTask) {
                        Log.WriteInfo("Read cancelled ( currentSize={0} )", currentSize);
                        dataWrittenEventAsync.Set();
                        return 0;
                    }
                    else {
                        // Awaiting surfaces a timeout as TimeoutException, or token cancellation
                        // as TaskCanceledException, which is not caught below.
                        await dataWrittenEventTask;
                    }
                }
                catch (TimeoutException) {
                    Log.WriteDebug(VerbosityLevel.HIGH, "RingBuffer stream reading timeout.");
                    throw new TimeoutException("RingBuffer stream reading timeout.");
                }
                finally {
                    // reset to "unlocked"
                    dataWrittenEvent.Reset();
                    // Reset after every wake so the next loop waits for a new write rather than a
                    // stale signal.
                    dataWrittenEventAsync.Reset();
                }
                Monitor.Enter(thisLock);
            } // continue with available data

            int result = ReadInternal(buffer, offset, count);
            Monitor.Exit(thisLock);
            return result;
        }

        public override void Write(byte[] buffer, int offset, int count) {
            int total_bytes_copied = 0;
            int total_bytes_left = count;

            // lockTaken lets the finally release the lock if WriteInternal throws, for example on
            // an offset or count that does not fit the buffer.
            bool lockTaken = false;
            try {
                do {

                    int bytes_copied_internal;

                    // performance
                    Monitor.Enter(thisLock, ref lockTaken);
                    // Each pass copies at most up to the end of the ring and the free space, so a
                    // write that crosses the end needs two passes.
                    bytes_copied_internal = WriteInternal(buffer, offset + total_bytes_copied, count - total_bytes_copied);
                    total_bytes_copied += bytes_copied_internal;
                    total_bytes_left -= bytes_copied_internal;
                    // Released between passes so readers can drain the ring while a large write
                    // waits.
                    Monitor.Exit(thisLock);
                    lockTaken = false;

                    // WriteInternal returns 0 for a nonzero count only when the ring is full,
                    // which is exactly when ReadInternal sets dataReadEvent.
                    if (bytes_copied_internal == 0 && total_bytes_left > 0) {
                        if (WaitHandle.WaitAny(new WaitHandle[] { dataReadEvent, cancellationEvent }) == 1) {
                            Log.WriteInfo("Write cancelled ( bytesLeft={0} )", total_bytes_left);
                            // Bytes already copied stay in the ring; the caller is not told how
                            // many were written.
                            return;
                        }
                    }
                } while (total_bytes_left > 0);
            }
            finally {
                if (lockTaken) {
                    Monitor.Exit(thisLock);
                }
            }
        }

        public override async Task WriteAsync(byte[] buffer, int offset, int count, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) {
            int total_bytes_copied = 0;
            int total_bytes_left = count;

            // Note: This is an usual, two-level locking. This is how it is because it
            // needed to work in async. It is safe, though.
            bool lockTaken = false;
            try {
                do {
                    int bytes_copied_internal;
                    
                    // The lock is released before the await below, keeping Enter and Exit on the
                    // same thread.
                    Monitor.Enter(thisLock, ref lockTaken);
                    {
                        bytes_copied_internal = WriteInternal(buffer, offset + total_bytes_copied, count - total_bytes_copied);
                        total_bytes_copied += bytes_copied_internal;
                        total_bytes_left -= bytes_copied_internal;
                    }
                    Monitor.Exit(thisLock);
                    lockTaken = false;

                    if (bytes_copied_internal == 0 && total_bytes_left > 0) {
                        // otherwise wait until buffer is read
                        Task writeTask = dataReadEventAsync.WaitAsync().Attach(cancellationToken);
                        try {
                            Task cancelTask = cancellationEventAsync.WaitAsync();
                            var completedTask = await Task.WhenAny(writeTask, cancelTask);
                            if (completedTask == cancelTask) {
                                Log.WriteInfo("Write cancelled ( bytesLeft={0} )", total_bytes_left);
                                return;
                            }
                            // Token cancellation surfaces here as TaskCanceledException.
                            await writeTask;
                        }
                        finally {
                            // Reset after each wake so the next full-buffer wait blocks until a
                            // new read.
                            dataReadEvent.Reset();
                            dataReadEventAsync.Reset();
                        }
                    }
                } while (total_bytes_left > 0);
            }
            finally {
                if (lockTaken) {
                    Monitor.Exit(thisLock);
                }
            }
        }

        public override long Seek(long offset, SeekOrigin origin) {
            throw new NotImplementedException();
        }

        public override void SetLength(long value) {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Internal read thread safe method
        /// </summary>
        private int ReadInternal(byte[] buffer, int offset, int count) {
            // Example: capacity 8, rpos 6, currentSize 5, count 10. count becomes 5; the first
            // block copies ring[6..7] and rpos wraps to 0. The second copies ring[0..2] and rpos
            // ends at 3.
            int bytesReadTotal;

            // set return value to the no. of bytes that will actually be read
            bytesReadTotal = 0;

            // constrain the no. of bytes to those currently available
            count = System.Math.Min(count, currentSize);

            // constrain the no. of bytes to the free space in the buffer
            count = System.Math.Min(count, buffer.Length - offset);

            // read as first block
            int firstBlockSize = ringCapacity - rpos;
            // The first block stops at the end of the ring; the remainder comes from the start.
            firstBlockSize = System.Math.Min(firstBlockSize, count);

            System.Buffer.BlockCopy(ring, rpos, buffer, offset, firstBlockSize);

            rpos += firstBlockSize;
            bytesReadTotal = firstBlockSize;
            // Wraps to 0 when the first block ends exactly at the end of the ring.
            rpos %= ringCapacity;


            // read as second block
            int secondBlockSize = count - firstBlockSize;
            if (secondBlockSize > 0) {
                rpos = 0;
                System.Buffer.BlockCopy(ring, rpos, buffer, offset + firstBlockSize, secondBlockSize);
                rpos += secondBlockSize;
                bytesReadTotal += secondBlockSize;
            }

            // signal that new data can be written into the buffer
            if (ringCapacity == currentSize) {
                // The check runs before currentSize drops, so writers are woken only when the ring
                // was full, the one state in which they block.
                dataReadEvent.Set();
                dataReadEventAsync.Set();
            }

            // keep track of the bytes in the buffer
            currentSize -= bytesReadTotal;

            // Data left over wakes the next waiting reader, whose wakeup this read may have taken.
            if (currentSize > 0) {
                dataWrittenEvent.Set();
                dataWrittenEventAsync.Set();
            }

            // An empty ring releases Flush and FlushAsync.
            if (currentSize == 0) {
                bufferIsEmptyEvent.Set();
                bufferIsEmptyEventAsync.Set();
            }

            // keep track of the read position
            streamReadPosition += bytesReadTotal;
            return bytesReadTotal;
        }

        /// <summary>
        /// Internal write thread safe method
        /// </summary>
        private int WriteInternal(byte[] buffer, int offset, int count) {
            // Example: capacity 8, wpos 6, currentSize 2, count 5. This pass copies min(2, 6, 5) =
            // 2 and wpos wraps to 0. The next copies min(8, 4, 3) = 3, leaving wpos 3 and
            // currentSize 7.
            int bytesCopiedTotal = count;

            // constrain the no. of bytes to available space in ring, which is the minimum of:

            // 1. space in ring before wrap around
            bytesCopiedTotal = System.Math.Min(ringCapacity - wpos, bytesCopiedTotal);

            // 2. Free space in ring
            bytesCopiedTotal = System.Math.Min(ringCapacity - currentSize, bytesCopiedTotal);

            // Zero when the ring is full or count is 0; nothing is signalled then.
            if (bytesCopiedTotal > 0) {
                // write as much as we can
                System.Buffer.BlockCopy(buffer, offset, ring, wpos, bytesCopiedTotal);

                currentSize += bytesCopiedTotal;
                // The modulo keeps wpos in [0, ringCapacity), so ringCapacity - wpos above is
                // always at least 1.
                wpos = (wpos + bytesCopiedTotal) % ringCapacity;
                offset += bytesCopiedTotal;

                // signal that new data is available
                dataWrittenEvent.Set();
                dataWrittenEventAsync.Set();

                // Block empty buffer
                bufferIsEmptyEvent.Reset();
                // Any unread data makes flushes wait again.
                bufferIsEmptyEventAsync.Reset();
            }

            return bytesCopiedTotal;
        }

        /// <summary>
        /// Unblocks all currently blocked operations
        /// </summary>
        public void CancelCurrentOperations() {
            // The signal is latched until ResetCancel, so operations started later also return at
            // once rather than block.
            lock (thisLock) {
                cancellationEvent.Set();
                cancellationEventAsync.Set();
            }
        }

        /// <summary>
        /// Resets block caused by CancelCurrentOperations
        /// </summary>
        public void ResetCancel() {
            // Only clears the signal; operations that already returned because of the cancellation
            // are not resumed.
            lock (thisLock) {
                cancellationEvent.Reset();
                cancellationEventAsync.Reset();
            }
        }

        private InstanceLogger? instanceLogger;
        /// <summary>
        /// Created on first use, which is the constructor's first log call.
        /// </summary>
        private InstanceLogger Log => instanceLogger ??= new InstanceLogger(global::Proxy.Debug.Log, this);
    }
}
