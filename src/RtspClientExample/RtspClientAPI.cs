/*
 * Records an RTSP stream into batches of MP4 files. Start opens a temp raw file and connects. From
 * the first I-frame on, the frame callback writes SPS/PPS and frames; every 300 frames it closes
 * the raw file, converts it to outputN.mp4 through FFmpeg, deletes it and opens a new temp file.
 */
using OnVif;
using RtspClientSharp;
using RtspClientSharp.RawFrames;
using RtspClientSharp.RawFrames.Video;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
namespace RtspClientExample
{
    public class RtspClientAPI
    {
        private readonly object _fileLock = new object();
        private const int FrameBufferLimit = 300; // Adjust as needed
        private int _frameCount = 0;
        private int _fileCount = 0;
        private bool _initialIFrame = false;
        private FileWriter _fw;
        private string _rawCapture = "";
        private string _outputFilePrefix = "output";

        public string RtspUrl { get; set; } = "rtsp://192.168.1.10:554/user=admin_password=PASSWORD_channel=1_stream=0.sdp?real_stream";

        public RtspClientAPI()
        {
        }

        public async Task Start()
        {
            ConnectionParameters connectionParameters = new ConnectionParameters(new Uri(RtspUrl));
            _rawCapture = GetNextTempFile();
            _fw = new FileWriter(_rawCapture, false);
            using (RtspClient rtspClient = new RtspClient(connectionParameters))
            {
                rtspClient.FrameReceived += RtspClient_FrameReceived;
                try
                {
                    Console.WriteLine("Connecting to the RTSP stream...");
                    await rtspClient.ConnectAsync(System.Threading.CancellationToken.None);
                    Console.WriteLine("Connected. Receiving frames...");
                    await rtspClient.ReceiveAsync(System.Threading.CancellationToken.None);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: " + ex.Message);
                    // The error is logged and rethrown, and the finally block still closes the
                    // current raw file, which is left unconverted.
                    throw;
                }
                finally
                {
                    rtspClient.Dispose();
                    _fw.Close();
                    Console.WriteLine("Disconnected.");
                }
            }
        }

        private void RtspClient_FrameReceived(object sender, RawFrame e)
        {
            // The name comes from the current _fileCount, so the batch that closes while
            // _fileCount is 2 becomes output2.mp4.
            FrameReceivedHandler(e, string.Format("{0}{1}.mp4", _outputFilePrefix, _fileCount));
        }


        private void FrameReceivedHandler(RawFrame frame, string outputFile)
        {
            lock (_fileLock)
            {
                if (frame is RawH264IFrame iFrame)
                {
                    _fw.Write(iFrame.SpsPpsSegment.ToArray());
                    _initialIFrame = true;
                }

                if (_initialIFrame && frame is RawH264Frame h264Frame)
                {
                    byte[] frameData = h264Frame.FrameSegment.ToArray();

                    _fw.Write(frameData);

                    _frameCount++;

                    Console.WriteLine($"Frame received: {frame.Timestamp}, Size: {frame.FrameSegment.Count} bytes");

                    // Conversion runs synchronously inside the lock on the receive callback, so
                    // frame handling waits until FFmpeg finishes, and the true flag deletes the
                    // raw capture afterwards.
                    if (_frameCount >= FrameBufferLimit)
                    {
                        _frameCount = 0;
                        // Clearing the flag makes the next batch start at an I-frame with its
                        // SPS/PPS.
                        _initialIFrame = false;

                        _fw.Close();
                        CreateMp4(_rawCapture, outputFile);
                        _fileCount++;
                        _rawCapture = GetNextTempFile();
                        _fw.Dispose(); // Ensure disposal to flush data and release resources
                        _fw = new FileWriter(_rawCapture, false);
                    }
                }
            }
        }
        private string GetNextTempFile()
        {
            string tempFolder = Path.GetTempPath() + "NVR";

            if (!Directory.Exists(tempFolder))
            {
                Directory.CreateDirectory(tempFolder);
            }

            // Each batch gets a GUID-named .raw file in an NVR folder under the system temp path.
            return $"{tempFolder}\\capture_{Guid.NewGuid()}.raw";
        }


        private void CreateMp4(string h264FilePath, string mp4FilePath)
        {
            H264ToMp4Converter.ConvertH264ToMp4WithFFmpegCore(h264FilePath, mp4FilePath, true);
        }
    }

}
