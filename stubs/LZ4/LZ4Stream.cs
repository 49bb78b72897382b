// Stand-in for the lz4net package (namespace LZ4), which NuGet does not serve here: the members
// that the client and server call, handing the LZ4 frame format on to K4os.Compression.LZ4.Streams.
using System.IO;
using K4os.Compression.LZ4.Streams;

namespace LZ4
{
    public enum LZ4StreamMode
    {
        Compress,
        Decompress,
    }

    [System.Flags]
    public enum LZ4StreamFlags
    {
        None = 0,
        /// <summary>Leaves the inner stream open when this one is closed.</summary>
        IsolateInnerStream = 1,
    }

    public class LZ4Stream : Stream
    {
        readonly Stream stream_;
        readonly LZ4StreamMode mode_;

        public LZ4Stream(Stream inner, LZ4StreamMode mode, LZ4StreamFlags flags, int blockSize)
        {
            bool leave_open = (flags & LZ4StreamFlags.IsolateInnerStream) != 0;
            mode_ = mode;
            if (mode == LZ4StreamMode.Compress)
                stream_ = K4os.Compression.LZ4.Streams.LZ4Stream.Encode(inner, new LZ4EncoderSettings { BlockSize = blockSize }, leave_open);
            else
                stream_ = K4os.Compression.LZ4.Streams.LZ4Stream.Decode(inner, null, leave_open);
        }

        public override bool CanRead { get { return mode_ == LZ4StreamMode.Decompress; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return mode_ == LZ4StreamMode.Compress; } }
        public override long Length { get { throw new System.NotSupportedException(); } }
        public override long Position
        {
            get { throw new System.NotSupportedException(); }
            set { throw new System.NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count) { return stream_.Read(buffer, offset, count); }
        public override void Write(byte[] buffer, int offset, int count) { stream_.Write(buffer, offset, count); }
        public override void Flush() { stream_.Flush(); }
        public override long Seek(long offset, SeekOrigin origin) { throw new System.NotSupportedException(); }
        public override void SetLength(long value) { throw new System.NotSupportedException(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) {
                // the rest of the frame (its end mark) is read, so that what follows it in the
                // inner stream, such as the next request on a kept-alive connection, stays whole
                byte[] rest = new byte[4096];
                while (mode_ == LZ4StreamMode.Decompress && stream_.Read(rest, 0, rest.Length) > 0) {
                }
                stream_.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
