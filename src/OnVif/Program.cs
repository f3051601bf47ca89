/*
 * Records one camera until the process is killed. The first argument sets the IP address, each
 * OnDisconnect immediately calls Start again, and files roll over by FileBreaker's rule.
 */
using System;
using System.IO;
using System.Threading;

namespace OnVif
{
  internal class Program
  {
    static void Main(string[] args)
    {
      OnVifAPI onVif = new OnVifAPI();
      CameraSettings settings = new CameraSettings() { IPAddress = args.Length > 0 ? args[0] : "192.168.1.10" };
      onVif.InitializeCamera(settings);

      RTSPCamera testCamera = new RTSPCamera(settings, GetFilename, FileBreaker, CancellationToken.None);

      testCamera.OnConnect += TestCamera_OnConnect;
      testCamera.OnDisconnect += TestCamera_OnDisconnect;
      testCamera.Start(CancellationToken.None, 30);


      while (true)
      {
      }
    }

    private static void TestCamera_OnDisconnect(object? sender, EventArgs e)
    {
      RTSPCamera camera = (RTSPCamera)sender;
      camera.Start(CancellationToken.None, 30);
    }

    private static void TestCamera_OnConnect(object? sender, EventArgs e)
    {
      RTSPCamera camera = (RTSPCamera)sender;
      Console.WriteLine("Camera " + camera.Name + " Connected!");
    }

    private static string GetFilename()
    {
      // Gives NVR/<yyyyMMdd>/<HHmmss> under the root, one folder per day.
      return Path.Combine(Path.DirectorySeparatorChar + "NVR", DateTimeOffset.Now.ToString("yyyyMMdd"), DateTimeOffset.Now.ToString("HHmmss"));
    }

    /// <summary>
    /// Example: a file opened at 10:03:30 breaks on the first frame at 10:05:00, since it is 1.5
    /// minutes old in a minute divisible by five. A file opened at 10:05:10 is under a minute old
    /// throughout 10:05 and waits for 10:10.
    /// </summary>
    private static bool FileBreaker(DateTimeOffset fileCreationTime)
    {
      bool fiveMinuteMark = DateTimeOffset.Now.Minute % 5 == 0;
      bool oneMinuteSinceStart = (DateTimeOffset.Now - fileCreationTime > TimeSpan.FromMinutes(1));
      return fiveMinuteMark && oneMinuteSinceStart;
    }
  }
}
