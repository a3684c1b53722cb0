// Stand-in for zlib.net's ZOutputStream (not served): made with only a target stream, it inflates
// the zlib data written to it into that stream. DotNetZip does the inflating.
using System.IO;
using Ionic.Zlib;

namespace zlib
{
    public class ZOutputStream : Stream
    {
        readonly ZlibStream inflater;

        public ZOutputStream(Stream output)
        {
            // Passing true leaves the target stream open when this stream is disposed, unlike
            // zlib.net's ZOutputStream, whose Close also closes the target stream.
            inflater = new ZlibStream(output, CompressionMode.Decompress, true);
        }

        public override void Write(byte[] buffer, int offset, int count) => inflater.Write(buffer, offset, count);
        public override void Flush() => inflater.Flush();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                inflater.Dispose();
            base.Dispose(disposing);
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new System.NotSupportedException();
        public override long Position { get => throw new System.NotSupportedException(); set => throw new System.NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => throw new System.NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new System.NotSupportedException();
        public override void SetLength(long value) => throw new System.NotSupportedException();
    }
}
