using System;
using System.Threading.Tasks;
using System.IO;

namespace Proxy.Mono.Utility.Streams
{
    /// <summary>
    /// A class wrapper around the RingBufferStream. This allows us to create both inputs and 
    /// outputs and link them together.
    /// 
    /// |--- Stream operate on half duplex - a stream that is ends itself
    /// |--- We call two streams in one direction pair streams.
    /// |
    /// |--- The enclosing class operate on full duplex - a stream that holds both endpoints
    /// |----> Client  ----- StreamClient.ClientStream ----->  Server
    /// |----> Client  <---- StreamClient.ServerStream -----  Server
    /// 
    /// The streams can be safetly passed to terminal frontends. Both reader and writer participating
    /// in a communication have to use the same (pair) stream.
    /// 
    /// </summary>
    /// 
    internal class DuplexRingBufferStream
    {
        /// <summary>
        /// Only two ring buffers exist, shared by both ends. ClientStream writes into the
        /// client-to-server buffer and reads from the server-to-client one. ServerStream uses the
        /// same two buffers with the roles swapped.
        /// </summary>
        public DuplexRingBufferStream(int capacityClientToServer, int capacityServerToClient) {
            // This is the first pair
            RingBufferStream inStreamClient = new RingBufferStream(capacityClientToServer);
            RingBufferStream   outStreamClient = new RingBufferStream(capacityServerToClient);
            // capacityClientToServer therefore limits how much the client can write before the
            // server reads.
            ClientStream = new HalfDuplexRingBufferStream(inStreamClient, outStreamClient);

            // Libc, one level down in layers calls the other pair of streams.
            ServerStream = new HalfDuplexRingBufferStream(outStreamClient, inStreamClient);
        }

        // Client end of the stream - two instances of one way stream 
        public HalfDuplexRingBufferStream ClientStream { get; private set; }

        // Server end of the stream: Two instances of one way streams. 
        //   (Note:  Reverse pair of streams of internal pair)
        public HalfDuplexRingBufferStream ServerStream { get; private set; }
    }

    /// <summary>
    /// One way stream. Some langauges (such as Python with write end and read end in os.pipe) use endpoints of streams only somewhere along the way.
    /// To allow this they need to end themselfes on both sides.
    /// </summary>
    /// 
    internal class HalfDuplexRingBufferStream : Stream
    {
        /// <summary>
        /// InStream is the buffer this end writes into. OutStream is the buffer it reads from; the
        /// opposite end writes into it.
        /// </summary>
        private RingBufferStream InStream;  // This stream is a member of a parent stream pair
        private RingBufferStream OutStream; // This stream is a member of a parent stream pair
        public HalfDuplexRingBufferStream(RingBufferStream inStream, RingBufferStream outStream) {
            InStream = inStream;
            OutStream = outStream;
        }

        // Stream Info
        public override bool CanRead  { get { return true; } }
        public override bool CanSeek  { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length   { get { throw new NotSupportedException(); } }
        public override long Position {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// The timeout is set on the buffer this end reads from. The other end only writes into
        /// that buffer, so only reads at this end are affected.
        /// </summary>
        public override int ReadTimeout {
            get { return OutStream.ReadTimeout; }
            set { OutStream.ReadTimeout = value; }
        }

        public override long Seek(long offset, SeekOrigin origin) {
            throw new NotImplementedException();
        }

        public override void SetLength(long value) {
            throw new NotImplementedException();
        }

        public override int Read(byte[] buffer, int offset, int count) {
            return OutStream.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count) {
            InStream.Write(buffer, offset, count);
        }

        public override void Flush() {
            InStream.Flush();
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) {
            return await OutStream.ReadAsync(buffer, offset, count, cancellationToken);
        }

        public override async Task WriteAsync(byte[] buffer, int offset, int count, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) {
            await InStream.WriteAsync(buffer, offset, count, cancellationToken);
        }

        public override async Task FlushAsync(System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) {
            await InStream.FlushAsync(cancellationToken);
        }

        /// <summary>
        /// Both buffers are shared with the opposite end, so closing either end cancels pending and
        /// later blocking operations at both ends until ResetCancel is called on the buffers.
        /// </summary>
        public override void Close() {
            InStream.CancelCurrentOperations();
            OutStream.CancelCurrentOperations();
            base.Close();
        }
    }
}
