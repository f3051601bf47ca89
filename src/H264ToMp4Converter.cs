/*
 * Wraps a raw H.264 stream in an MP4 file with FFmpeg, forcing h264 input and copying the video
 * without re-encoding, then optionally deletes the source.
 */
using FFMpegCore;
using System.IO;

public class H264ToMp4Converter
{
    public static void ConvertH264ToMp4WithFFmpegCore(
        string h264FilePath,
        string outputMp4Path,
        bool deleteSource = false)
    {
        FFMpegArguments
            .FromFileInput(h264FilePath, true, options => options.ForceFormat("h264"))
            .OutputToFile(outputMp4Path, true, options => options.WithVideoCodec("copy"))
            .ProcessSynchronously();
        if (deleteSource)
        {
            File.Delete(h264FilePath);
        }
    }
}
