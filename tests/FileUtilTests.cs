using System.IO;
using CYBEVIK.GameAppLauncher;
using Xunit;

namespace CYBEVIK.GameAppLauncher.Tests
{
    public class FileUtilTests
    {
        [Fact]
        public void DecodeBinaryXorsWithThePasswordBytesAndUndoesItself()
        {
            byte[] input = { 0x00, 0x01, 0x02, 0x03, 0x04, 0xFF };
            byte[] coded = FileUtil.DecodeBinary((byte[])input.Clone());
            Assert.Equal(new byte[] { 0xD8, 0x0F, 0x36, 0x02, 0xDC, 0xF1 }, coded);
            // Applying the same XOR twice restores the input, so decoding the coded bytes gives
            // the original back.
            Assert.Equal(input, FileUtil.DecodeBinary(coded));
            // A different second argument must change the output.
            Assert.NotEqual(FileUtil.DecodeBinary((byte[])input.Clone()), FileUtil.DecodeBinary((byte[])input.Clone(), 12345));
            Assert.Null(FileUtil.DecodeBinary(null));
        }

        [Fact]
        public void ReadFullyReadsKnownAndUnknownLengthStreamsWhole()
        {
            byte[] data = new byte[3000];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = (byte)(i * 7);
            }
            // The false and true cases cover a stream with a known Length and one whose Length
            // throws.
            Assert.Equal(data, FileUtil.ReadFully(new ShortReadStream(data, false)));
            Assert.Equal(data, FileUtil.ReadFully(new ShortReadStream(data, true)));
            Assert.Null(FileUtil.ReadFully(null));

            MemoryStream partlyRead = new MemoryStream(data);
            partlyRead.Position = 1000;
            // Reading starts at the stream's position, so bytes 1000 to 2999 come first, and only
            // those 2000 bytes are compared.
            Assert.Equal(data[1000..], FileUtil.ReadFully(partlyRead)[..2000]);
        }

        /// Gives at most 1024 bytes a read, as a file or network stream may; its Length can throw.
        class ShortReadStream : MemoryStream
        {
            readonly bool m_lengthThrows;
            public ShortReadStream(byte[] data, bool lengthThrows) : base(data)
            {
                m_lengthThrows = lengthThrows;
            }
            public override long Length
            {
                get { return m_lengthThrows ? throw new System.NotSupportedException() : base.Length; }
            }
            public override int Read(byte[] buffer, int offset, int count)
            {
                // With at most 1024 bytes per read, the 3000-byte test data takes three reads, so
                // ReadFully must loop.
                return base.Read(buffer, offset, System.Math.Min(count, 1024));
            }
        }
    }
}
