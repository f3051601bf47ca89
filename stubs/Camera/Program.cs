// Starts the camera stand-in and serves until stopped.
using System.Runtime.InteropServices;

namespace Camera
{
    internal class Program
    {
        static void Main()
        {
            CameraServer camera = new CameraServer();
            using PosixSignalRegistration interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => camera.Dispose());
            using PosixSignalRegistration terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => camera.Dispose());
            Console.WriteLine($"Camera stand-in: ONVIF on http://127.0.0.1:{CameraServer.HttpPort}/onvif/device_service, RTSP on rtsp://127.0.0.1:{CameraServer.RtspPort}/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
