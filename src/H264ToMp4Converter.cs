public class H264ToMp4Converter
{
    public static void ConvertH264ToMp4WithFFmpegCore(
        string h264FilePath,
        string outputMp4Path,
        bool deleteSource = false)
    {
    }
}
