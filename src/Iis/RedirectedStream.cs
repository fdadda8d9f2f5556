using System.IO;

namespace AlvoNex.Iis {
    /// <summary>
    /// Response filter that keeps everything written to it instead of passing it on to the filter
    /// it wraps, so a transformer can rewrite the whole body at EndRequest.
    /// </summary>
    public class RedirectedStream : Stream {
        /// <summary>
        /// The wrapped filter gets none of the writes; it is taken so the response's filter chain
        /// is set up before it is replaced.
        /// </summary>
        public RedirectedStream(Stream inner) {}

        /// <summary>
        /// A readable, seekable stream at position 0 over all that was written, also after this
        /// filter was closed.
        /// </summary>
        public Stream RewindedStream => new MemoryStream(buffer.ToArray(), false);

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => buffer.Length;
        public override long Position { get => buffer.Length; set => throw new System.NotSupportedException(); }
        public override void Flush() {}
        public override int Read(byte[] buffer, int offset, int count) => throw new System.NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new System.NotSupportedException();
        public override void SetLength(long value) => throw new System.NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => this.buffer.Write(buffer, offset, count);

        readonly MemoryStream buffer = new MemoryStream();
    }
}
