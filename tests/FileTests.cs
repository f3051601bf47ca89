/*
 * Tests two things: that FileReader reads back what FileWriter wrote, with and without stored
 * chunk sizes, and that H264ToMp4Converter turns a generated raw H.264 stream into an MP4. The
 * conversion test needs ffmpeg on the PATH.
 */
using FFMpegCore;
using OnVif;
using System.Diagnostics;
using Xunit;

namespace Tests
{
    public class FileTests
    {
        [Fact]
        public void FileReader_ReadsBackWhatFileWriterWrote()
        {
            string chunked = Path.GetTempFileName();
            using (FileWriter writer = new FileWriter(chunked, storeChunkSize: true))
            {
                writer.Write([1, 2, 3]);
                writer.Write([4]);
            }
            using (FileReader reader = new FileReader(chunked))
            {
                Assert.Equal([1, 2, 3], reader.Read());
                Assert.Equal([4], reader.Read());
                // At a clean end of file, Read is expected to return an empty array.
                Assert.Empty(reader.Read());
            }
            // These two bytes follow the last chunk, and the test requires Read to return null for
            // this tail rather than an empty array.
            File.AppendAllBytes(chunked, [9, 0]);
            using (FileReader reader = new FileReader(chunked))
            {
                reader.Read();
                reader.Read();
                Assert.Null(reader.Read());
            }

            string raw = Path.GetTempFileName();
            using (FileWriter writer = new FileWriter(raw))
            {
                writer.Write([1, 2, 3]);
            }
            using (FileReader reader = new FileReader(raw, fileIncludesChunkSize: false))
            {
                // Without stored sizes the caller passes a count. The second read returns only the
                // one byte left.
                Assert.Equal([1, 2], reader.Read(2));
                Assert.Equal([3], reader.Read(2));
            }
        }

        [Fact]
        public void ConvertH264ToMp4WithFFmpegCore_CopiesTheStreamAndDeletesTheSourceWhenAsked()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string raw = Path.Combine(folder, "capture.raw");
            // This generates a one-second 160x120 test pattern as a raw H.264 stream.
            Process.Start("ffmpeg", $"-nostdin -loglevel error -f lavfi -i testsrc=size=160x120:rate=10 -t 1 -pix_fmt yuv420p -c:v libx264 -f h264 {raw}").WaitForExit();

            H264ToMp4Converter.ConvertH264ToMp4WithFFmpegCore(raw, Path.Combine(folder, "kept.mp4"));
            Assert.True(File.Exists(raw));
            // Passing true must delete the source. The first call checks that the default keeps
            // it.
            H264ToMp4Converter.ConvertH264ToMp4WithFFmpegCore(raw, Path.Combine(folder, "deleted.mp4"), true);
            Assert.False(File.Exists(raw));

            IMediaAnalysis analysis = FFProbe.Analyse(Path.Combine(folder, "deleted.mp4"));
            // The codec and width must match the generated source.
            Assert.Equal("h264", analysis.PrimaryVideoStream.CodecName);
            Assert.Equal(160, analysis.PrimaryVideoStream.Width);
        }
    }
}
