// Starts the camera stand-in and serves until stopped.
namespace Camera
{
    internal class Program
    {
        static void Main()
        {
            CameraServer camera = new CameraServer();
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => camera.Dispose();
            Console.WriteLine($"Camera stand-in: ONVIF on http://127.0.0.1:{CameraServer.HttpPort}/onvif/device_service, RTSP on rtsp://127.0.0.1:{CameraServer.RtspPort}/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
