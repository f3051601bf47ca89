/*
 * Integration tests that run the program's ONVIF and RTSP code against one in-process camera
 * server, shared through an xUnit collection fixture. Parallel runs are off because that server
 * binds fixed ports and some tests swap Console output or the current directory. Each test drives
 * the program's public API and checks what the camera holds or what lands on disk.
 */
using Camera;
using FFMpegCore;
using OnVif;
using RtspClientExample;
using System.Diagnostics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // the one camera stand-in that these tests share, stopped when they end
    public sealed class CameraFixture : IDisposable
    {
        /// <summary>
        /// Constructing the server binds ports 8899 and 8554, so a second instance in this process
        /// would fail to bind. Joining the camera collection keeps it to one.
        /// </summary>
        private readonly CameraServer _camera = new CameraServer();

        public void Dispose()
        {
            _camera.Dispose();
        }
    }

    /// <summary>
    /// xUnit matches this name with the Collection attribute below, creating the fixture before the
    /// first test in it and disposing it after the last.
    /// </summary>
    [CollectionDefinition("camera")]
    public class CameraCollection : ICollectionFixture<CameraFixture>
    {
    }

    [Collection("camera")]
    public class CameraTests
    {
        [Fact]
        public async Task InitializeCamera_SetsTheCameraUpFromTheSettings()
        {
            // Every value but Quality differs from the camera's starting 640x480, 25 fps, 1000
            // kbit/s, interval 1 and GOV 25, so reading them back shows the write happened.
            CameraSettings settings = new CameraSettings { IPAddress = "127.0.0.1", Width = 352, Height = 288, FPS = 15, Bitrate = 800, EncodingInterval = 2, GOVLength = 30, Quality = 3 };
            OnVifAPI onVif = new OnVifAPI();
            onVif.InitializeCamera(settings);

            Assert.Equal("rtsp://127.0.0.1:8554/stream", onVif.RTSPUri);
            Assert.Equal("http://127.0.0.1:8899/snapshot.jpg", onVif.SnapshotUri.Uri);
            var held = await onVif.MediaClient.GetVideoEncoderConfigurationAsync(onVif.Profile.VideoEncoderConfiguration.token);
            Assert.Equal([352, 288, 15, 800, 2, 30, 3], new[] { held.Resolution.Width, held.Resolution.Height, held.RateControl.FrameRateLimit, held.RateControl.BitrateLimit, held.RateControl.EncodingInterval, held.H264.GovLength, (int)held.Quality });
        }

        [Fact]
        public void InitializeCamera_WithAWrongPassword_RaisesOnErrorThatRTSPCameraLogsMasked()
        {
            CameraSettings settings = new CameraSettings { IPAddress = "127.0.0.1", Password = "wrong" };
            RTSPCamera camera = new RTSPCamera(settings, () => "", created => false, CancellationToken.None);
            object sender = null;
            camera.OnVif.OnError += (s, e) => sender = s;
            StringWriter log = new StringWriter();
            // Output is captured for the log checks and restored before any assertion, so a
            // failing assert cannot leave later tests writing into this StringWriter.
            Console.SetOut(log);
            camera.OnVif.InitializeCamera(settings);
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });

            Assert.Same(settings, sender);
            Assert.Contains("Error initializing camera with IP 127.0.0.1", log.ToString());
            // The settings must show up as JSON with the password masked and the real one nowhere.
            Assert.Contains("\"Password\":\"***\"", log.ToString());
            Assert.DoesNotContain("wrong", log.ToString());
        }

        /// <summary>
        /// A width of 0 fails the camera's width-above-zero condition on
        /// SetVideoEncoderConfiguration, and an empty time zone fails its non-empty TZ condition on
        /// SetSystemDateAndTime. Each row breaks just one of them, and the faulted call must lead
        /// to OnDisconnect within 10 s.
        /// </summary>
        [Theory]
        [InlineData(0, "EST")]
        [InlineData(704, "")]
        public void Start_WhenTheCameraRejectsASetting_RaisesOnDisconnect(int width, string timezone)
        {
            RTSPCamera camera = new RTSPCamera(new CameraSettings { IPAddress = "127.0.0.1", Width = width, Timezone = timezone }, () => "", created => false, CancellationToken.None);
            ManualResetEventSlim disconnected = new ManualResetEventSlim();
            camera.OnDisconnect += (s, e) => disconnected.Set();
            camera.Start(CancellationToken.None, 0);
            Assert.True(disconnected.Wait(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public async Task TakeSnapshot_SavesAJpegOnlyAfterSetUp()
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "snapshot.jpg");
            OnVifAPI onVif = new OnVifAPI();
            await onVif.TakeSnapshot(path);
            Assert.False(File.Exists(path));

            onVif.InitializeCamera(new CameraSettings { IPAddress = "127.0.0.1" });
            await onVif.TakeSnapshot(path);
            // FF D8 is the JPEG start-of-image marker that ffmpeg's mjpeg output begins with.
            Assert.Equal([0xFF, 0xD8], File.ReadAllBytes(path)[..2]);
        }

        [Fact]
        public void Start_RecordsFilesThatBeginAtAnIFrameAndDisconnectsWhenCancelled()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            // Each file gets a new GUID name in the temp folder, and the predicate turns true once
            // a file is over 2 s old, so 6 s of recording should give at least two files.
            RTSPCamera camera = new RTSPCamera(new CameraSettings { IPAddress = "127.0.0.1" }, () => Path.Combine(folder, Guid.NewGuid().ToString()),
                created => DateTimeOffset.Now - created > TimeSpan.FromSeconds(2), CancellationToken.None);
            ManualResetEventSlim connected = new ManualResetEventSlim();
            ManualResetEventSlim disconnected = new ManualResetEventSlim();
            camera.OnConnect += (s, e) => connected.Set();
            camera.OnDisconnect += (s, e) => disconnected.Set();
            using CancellationTokenSource stop = new CancellationTokenSource();

            camera.Start(stop.Token, 0);
            Assert.True(connected.Wait(TimeSpan.FromSeconds(30)));
            Thread.Sleep(6000);
            stop.Cancel();
            Assert.True(disconnected.Wait(TimeSpan.FromSeconds(10)));

            List<byte[]> files = Directory.GetFiles(folder, "*.h264").Select(File.ReadAllBytes).Where(file => file.Length > 0).ToList();
            Assert.True(files.Count >= 2);
            foreach (byte[] file in files)
            {
                Assert.Equal([0, 0, 0, 1], file[..4]);
                // The index just past each 00 00 01 pattern gives a NAL type; for example, a byte
                // of 0x67 there gives 0x67 & 0x1F = 7. The first three found must be SPS, PPS and
                // an IDR slice.
                Assert.Equal([7, 8, 5], Enumerable.Range(3, file.Length - 3).Where(i => file[i - 3] == 0 && file[i - 2] == 0 && file[i - 1] == 1).Select(i => file[i] & 0x1F).Take(3));
            }
        }

        [Fact]
        public async Task Main_ConnectsToTheCameraGivenAsFirstArgument()
        {
            DateTime started = DateTime.Now;
            using Process nvr = Process.Start(new ProcessStartInfo("dotnet", "OnVif.dll 127.0.0.1") { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory });
            Task<bool> connected = Task.Run(() =>
            {
                for (string line = nvr.StandardOutput.ReadLine(); line != null; line = nvr.StandardOutput.ReadLine())
                {
                    if (line == "Camera Camera1 Connected!")
                    {
                        return true;
                    }
                }
                return false;
            });
            // If the 30 s delay wins, answered is false without awaiting the reader, which ends
            // once the killed process closes its output.
            bool answered = await Task.WhenAny(connected, Task.Delay(TimeSpan.FromSeconds(30))) == connected && await connected;
            nvr.Kill();
            nvr.WaitForExit();

            Assert.True(answered);
            // Recordings are looked for in an NVR folder at the filesystem root, under the start
            // date as yyyyMMdd, and only files written since the start count.
            string[] recordings = Directory.GetFiles(Path.Combine(Path.DirectorySeparatorChar + "NVR", started.ToString("yyyyMMdd")), "*_Camera1.h264").Where(file => File.GetLastWriteTime(file) >= started).ToArray();
            Assert.NotEmpty(recordings);
            Array.ForEach(recordings, File.Delete);
        }

        [Fact]
        public async Task RtspClientAPIStart_WritesOutput0Mp4()
        {
            OnVifAPI onVif = new OnVifAPI();
            onVif.InitializeCamera(new CameraSettings { IPAddress = "127.0.0.1", FPS = 50 });
            // Changing the process-wide current directory makes output0.mp4 land in a fresh temp
            // folder.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);

            // Start is not awaited. The loop polls up to 60 s for the file, then waits one more
            // second before ffprobe reads it.
            _ = new RtspClientAPI { RtspUrl = onVif.RTSPUri }.Start();
            for (int i = 0; i < 60 && !File.Exists("output0.mp4"); i++)
            {
                await Task.Delay(1000);
            }
            await Task.Delay(1000);
            Assert.Equal("h264", FFProbe.Analyse("output0.mp4").PrimaryVideoStream.CodecName);
        }
    }
}
