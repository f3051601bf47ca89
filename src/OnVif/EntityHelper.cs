/*
 * Records H.264 video from ONVIF IP cameras into rolling raw files. RTSPCamera.Start runs a
 * background task that pings the camera and waits out a reset delay. It then has OnVifAPI push
 * encoder settings and the clock over ONVIF and fetch the RTSP URI, and streams frames into a
 * FileWriter. The frame callback starts each file at an I-frame with its SPS/PPS, and a
 * caller-supplied decider and filename provider roll over to new files. CameraSettings carries the
 * per-camera values, and FileReader reads back files in FileWriter's optional length-prefixed
 * layout.
 */
using Onvif.Core.Client;
using Onvif.Core.Client.Common;
using Onvif.Core.Client.Device;
using Onvif.Core.Client.Media;
using RtspClientSharp;
using RtspClientSharp.RawFrames;
using RtspClientSharp.RawFrames.Video;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;


namespace OnVif
{
  /// <summary>
  /// Per-camera configuration: OnVifAPI copies the size, frame rate, bitrate, encoding interval,
  /// GOV length and quality into the camera's encoder config, and sends Timezone as the device's TZ
  /// string.
  /// </summary>
  public class CameraSettings
  {
    [FriendlyName("Enabled")]
    public bool Enabled { get; set; }

    [FriendlyName("Camera Name")]
    public string Name { get; set; }

    [FriendlyName("IP Address")]
    public string IPAddress { get; set; }

    [FriendlyName("OnVif Port")]
    public int OnVifPort { get; set; } = 8899;

    [FriendlyName("Username")]
    public string Username { get; set; } = "admin";

    [FriendlyName("Password")]
    public string Password { get; set; } = "admin";

    [FriendlyName("Frames Per Second")]
    public int FPS { get; set; } = 10;

    [FriendlyName("Video Width")]
    public int Width { get; set; } = 704;

    [FriendlyName("Video Height")]
    public int Height { get; set; } = 576;

    [FriendlyName("Bitrate (kbps)")]
    public int Bitrate { get; set; } = 1500;

    [FriendlyName("Encoding Interval")]
    public int EncodingInterval { get; set; } = 1;

    [FriendlyName("GOP Length")]
    public int GOVLength { get; set; } = 12;

    [FriendlyName("Video Quality")]
    public float Quality { get; set; } = 4.0f;

    [FriendlyName("Timezone")]
    public string Timezone { get; set; } = "EST";
  }
  /// <summary>
  /// With size prefixes on, each chunk is a 4-byte little-endian length followed by that many
  /// bytes, which is the layout FileWriter produces when storeChunkSize is true.
  /// </summary>
  public class FileReader : IDisposable
  {
    private readonly FileStream fs;
    private readonly BinaryReader reader;
    private readonly bool _fileIncludesChunkSize;

    public FileReader(string filePath, bool fileIncludesChunkSize = true)
    {
      _fileIncludesChunkSize = fileIncludesChunkSize;
      fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
      reader = new BinaryReader(fs);
    }
    /// <summary>
    /// Reads the next chunk from the file.  Empty when end of file reached, null when the chunk is truncated.
    /// </summary>
    /// <param name="chunkSize">Bytes to read when the file holds no chunk sizes</param>
    public byte[] Read(int chunkSize = 0)
    {
      // Checked before any read so that a clean end returns an empty array, leaving null to mean a
      // partial chunk.
      if (fs.Position >= fs.Length)
      {
        return new byte[0]; // No end of stream ex.
      }

      try
      {
        if (_fileIncludesChunkSize)
        {
          // Example: a prefix of 100 with only 60 bytes left gives a 60-byte array, which fails
          // the length check below and returns null.
          chunkSize = reader.ReadInt32();
        }
        byte[] chunk = reader.ReadBytes(chunkSize);
        // Without prefixes, a short final read is returned as it is, because only prefixed chunks
        // have a known expected length.
        return _fileIncludesChunkSize && chunk.Length < chunkSize ? null : chunk;
      }
      catch (EndOfStreamException)
      {
        // ReadInt32 throws here when fewer than 4 bytes remain for the prefix.
        return null;
      }
    }

    public void Close()
    {
      reader.Close();
      fs.Close();
    }
    public void Dispose()
    {
      reader?.Dispose();
      fs?.Dispose();
    }
  }
  /// <summary>
  /// FileMode.Append keeps any existing content, and FileShare.None blocks every other open of the
  /// file until Close or Dispose.
  /// </summary>
  public class FileWriter : IDisposable
  {
    private readonly FileStream fs;
    private readonly BinaryWriter writer;

    private readonly bool _storeChunkSize;
    private DateTimeOffset _fileCreationDate;

    public string FilePath { get; set; }

    public DateTimeOffset FileCreationDate { get { return _fileCreationDate; } }
    public FileWriter(string filePath, bool storeChunkSize = false)
    {
      FilePath = filePath;
      _storeChunkSize = storeChunkSize;
      fs = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.None);
      // Bytes stay in the BufferedStream until it fills or the writer is closed, so Close must run
      // before the file is read or converted.
      writer = new BinaryWriter(new BufferedStream(fs));
      // This is the time the writer was opened, not the file system's creation time; RTSPCamera's
      // file-break decider measures file age from it.
      _fileCreationDate = DateTimeOffset.Now;
    }

    public void Write(byte[] frameData)
    {
      // BinaryWriter writes the length as a 4-byte little-endian int, which matches FileReader's
      // ReadInt32 prefix.
      if (_storeChunkSize) { writer.Write(frameData.Length); }
      writer.Write(frameData);
    }
    public void Close()
    {
      writer.Close();
      fs.Close();
    }
    public void Dispose()
    {
      writer?.Dispose();
      fs?.Dispose();
    }
  }
  public static class Logger
  {
    public static void WriteLine(string message)
    {
      Console.WriteLine(message);
    }
  }
  /// <summary>
  /// Use this attribute to specify a friendly name to display on your UI elements instead of the variable name itself.
  /// This can be especially useful if you have a variable that doesn't support capital lettering or spaces.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property)]
  public class FriendlyNameAttribute : Attribute
  {
    public FriendlyNameAttribute(string name)
    {
      Name = name;
    }

    public string Name { get; }
  }
  public class PingHelper
  {
    /// <summary>
    /// Blocks the caller until one ping gets a Success reply or the token is cancelled. Each try
    /// waits up to 1 second, and tries are 5 seconds apart, so cancellation is noticed only between
    /// tries. It returns normally in both cases, so the caller cannot tell success from
    /// cancellation.
    /// </summary>
    public void PingUntilSuccessful(string ipAddress, CancellationToken cancellationToken)
    {
      using (var pingSender = new Ping())
      {
        while (!cancellationToken.IsCancellationRequested)
        {
          try
          {
            Logger.WriteLine($"Pinging {ipAddress}");
            var reply = pingSender.Send(ipAddress, 1000);
            if (reply.Status == IPStatus.Success)
            {
              Logger.WriteLine($"Ping to {ipAddress} successful.");
              return;
            }
            else
            {
              Logger.WriteLine($"Ping failed with status: {reply.Status}");
            }
          }
          catch (PingException ex)
          {
            Logger.WriteLine($"Ping exception: {ex.Message}");
          }

          Thread.Sleep(5000); // Wait for 5 seconds before trying again
        }
      }
      Console.WriteLine("Ping operation canceled.");
    }

  }
  /// <summary>
  /// Owns one camera's recording session. Program calls Start again after each OnDisconnect, and
  /// _disconnectTime then holds back the next attempt.
  /// </summary>
  public class RTSPCamera
  {
    public OnVifAPI OnVifControl { get; set; }
    public string Name
    {
      get
      {
        if (!string.IsNullOrEmpty(_name))
        {
          return _name;
        }
        // Fallback based on construction order: for example, the second camera built with an empty
        // Name is Camera2. The name is also part of each recording's filename.
        return $"Camera{_cameraNumber}";
      }
    }
    public DateTimeOffset FileCreationDate { get { return _fw.FileCreationDate; } }
    public int FileCount { get { return _fileCount; } }
    public int FrameCount { get { return _frameCount; } }
    public CameraSettings Settings { get; set; }
    public OnVifAPI OnVif { get; private set; }

    public event EventHandler? OnConnecting;
    public event EventHandler? OnConnect;
    public event EventHandler? OnDisconnect;
    public event EventHandler<Exception>? OnError;

    /// <summary>
    /// Shared by all instances; each constructor increments it, which gives cameras 1-based numbers
    /// in construction order.
    /// </summary>
    private static int _cameraCount;
    private readonly string _name;
    private readonly Func<string> _filenameProvider;
    private readonly Func<DateTimeOffset, bool> _fileBreakDecider;
    private readonly CancellationToken _cancellationToken;
    private readonly object _fileLock = new object();
    private ConnectionParameters _connectionParameters;
    private string _rawCaptureFilename = "";
    private string _rtspConnectionString;
    private int _frameCount;
    private int _fileCount;
    private bool _initialIFrame;
    private FileWriter _fw;
    private int _cameraNumber;
    private DateTimeOffset _disconnectTime;

    public RTSPCamera(CameraSettings settings, Func<string> filenameProvider, Func<DateTimeOffset, bool> fileBreakDecider, CancellationToken token)
    {
      _cancellationToken = token;
      Settings = settings;
      OnVif = new OnVifAPI();
      OnVif.OnError += OnVif_OnError;
      _cameraCount++;
      _cameraNumber = _cameraCount;
      _filenameProvider = filenameProvider;
      _fileBreakDecider = fileBreakDecider;
      _name = settings.Name;
    }

    /// <summary>
    /// OnVifAPI raises this with the CameraSettings as sender. A JSON round-trip clones the
    /// settings so that the password can be masked in the log without changing the live object.
    /// </summary>
    private void OnVif_OnError(object? sender, Exception e)
    {
      CameraSettings cameraSettings = (CameraSettings)sender;
      CameraSettings loggedSettings = JsonSerializer.Deserialize<CameraSettings>(JsonSerializer.Serialize(cameraSettings));
      loggedSettings.Password = "***";
      Logger.WriteLine("Error initializing camera with IP " + cameraSettings.IPAddress + "\n" + JsonSerializer.Serialize(loggedSettings));
    }

    /// <summary>
    /// Returns at once, and the work runs on a long-running task. The constructor's token only
    /// stops the ping loop; the token passed here cancels the RTSP connect and receive.
    /// </summary>
    public void Start(CancellationToken token, int resetDelay = 30)
    {
      Task.Factory.StartNew(() =>
      {

        new PingHelper().PingUntilSuccessful(Settings.IPAddress, _cancellationToken);
        WaitForCameraReset(resetDelay);
        Logger.WriteLine("Starting camera " + Name);
        // InitializeCamera reports its own failures through OnVif_OnError instead of throwing, so
        // RTSPUri may be unset or stale here; a null URI then throws inside the try below.
        OnVif.InitializeCamera(Settings);

        try
        {
          _rtspConnectionString = OnVif.RTSPUri;
          _connectionParameters = new ConnectionParameters(new Uri(_rtspConnectionString));
          _rawCaptureFilename = GetNextFilename();
          _fw = new FileWriter(_rawCaptureFilename, false);
        }
        catch (Exception ex)
        {
          // Recording the failure time makes the next Start wait resetDelay seconds in
          // WaitForCameraReset.
          _disconnectTime = DateTimeOffset.Now;
          _fw?.Close();
          OnError?.Invoke(this, ex);
          OnDisconnect?.Invoke(this, new EventArgs());
          return;
        }

        // RTP is carried over UDP, matching the UDP transport that GetStreamUri requests.
        _connectionParameters.RtpTransport = RtpTransportProtocol.UDP;

        using (RtspClient rtspClient = new RtspClient(_connectionParameters))
        {
          rtspClient.FrameReceived += RtspClient_FrameReceived;

          try
          {
            OnConnecting?.Invoke(this, EventArgs.Empty);
            // Wait blocks this task's thread, and any failure reaches OnError wrapped in an
            // AggregateException.
            rtspClient.ConnectAsync(token).Wait();
            OnConnect?.Invoke(this, EventArgs.Empty);
            rtspClient.ReceiveAsync(token).Wait();
          }
          catch (Exception e)
          {
            _disconnectTime = DateTimeOffset.Now;
            OnError?.Invoke(this, e);
          }
          finally
          {
            // Closing flushes the current file's buffered frames, and the handler is detached
            // before OnDisconnect lets a listener restart the camera.
            _fw.Close();
            rtspClient.FrameReceived -= RtspClient_FrameReceived;
            rtspClient.Dispose();
            OnDisconnect?.Invoke(this, EventArgs.Empty);
          }
        }
      }, TaskCreationOptions.LongRunning);

    }

    private void WaitForCameraReset(int resetDelay)
    {
      Logger.WriteLine("Waiting for camera " + Name + " to reset...");
      // _disconnectTime starts at DateTimeOffset's default, so the first Start skips the wait.
      // After a failure at time t with resetDelay 30, the loop polls once per second until t+30s.
      while ((DateTimeOffset.Now - _disconnectTime) < TimeSpan.FromSeconds(resetDelay))
      {
        Thread.Sleep(1000);
      }
    }

    private void RtspClient_FrameReceived(object sender, RawFrame e)
    {
      FrameReceivedHandler(e);
    }


    /// <summary>
    /// The lock keeps the writes from interleaving with the file swap below.
    /// </summary>
    private void FrameReceivedHandler(RawFrame frame)
    {
      lock (_fileLock)
      {
        // SPS/PPS is written first so that each file can be decoded from its start. An I-frame
        // also matches RawH264Frame below, so its picture data follows.
        if (frame is RawH264IFrame iFrame)
        {
          _fw.Write(iFrame.SpsPpsSegment.ToArray());
          _initialIFrame = true;
          Logger.WriteLine($"IFrame received: {frame.Timestamp}, Size: {frame.FrameSegment.Count} bytes");
        }

        // Frames that arrive before a file's first I-frame are dropped.
        if (_initialIFrame && frame is RawH264Frame h264Frame)
        {
          byte[] frameData = h264Frame.FrameSegment.ToArray();

          _fw.Write(frameData);

          _frameCount++;

          if (_fileBreakDecider(FileCreationDate))
          {
            _fw.Close();
            _frameCount = 0;
            // Resetting the flag makes the new file wait for an I-frame too, so it also begins
            // with SPS/PPS.
            _initialIFrame = false;
            _fileCount++;
            _rawCaptureFilename = GetNextFilename();
            _fw = new FileWriter(_rawCaptureFilename, false);
          }
        }
      }
    }
    /// <summary>
    /// Example: a provider path rec/a for camera 2 with no Name gives rec/a_Camera2.h264, and rec
    /// is created first if it is missing.
    /// </summary>
    private string GetNextFilename()
    {
      string recordPath = _filenameProvider();
      string subPath = Path.GetDirectoryName(recordPath);


      if (!Directory.Exists(subPath))
      {
        Directory.CreateDirectory(subPath);
      }

      return $"{recordPath}_{Name}.h264";
    }
  }
  /// <summary>
  /// InitializeCamera fills the clients, the profile, the snapshot URI and the stream URI;
  /// TakeSnapshot and RTSPUri depend on it having run.
  /// </summary>
  public class OnVifAPI
  {
    public event EventHandler<Exception> OnError;
    public DeviceClient DeviceClient { get; private set; }
    public MediaClient MediaClient { get; private set; }
    public VideoEncoderConfiguration VideoEncoderConfiguration { get; private set; }
    public Profile Profile { get; private set; }
    public MediaUri SnapshotUri { get; private set; }
    public MediaUri StreamUri { get; private set; }
    public string RTSPUri { get; private set; }
    public string CameraUser { get; private set; }
    public string CameraPass { get; private set; }
    public ICredentials Credentials { get; private set; }
    /// <summary>
    /// The order matters: every later step needs the clients, and the first profile's token feeds
    /// the snapshot, encoder and stream calls. The first exception stops the remaining steps and is
    /// raised through OnError with the settings as sender.
    /// </summary>
    public void InitializeCamera(CameraSettings configSettings)
    {
      try
      {
        GetClients(configSettings);
        GetProfile();
        GetSnapshotUri();
        GetSetVideoEncoderConfiguration(configSettings, Profile).Wait();
        SetSystemDateAndTime(configSettings, Profile).Wait();
        GetStreamUri();
      }
      catch (Exception e)
      {
        OnError?.Invoke(configSettings, e);
      }
    }

    /// <summary>
    /// Requests unicast RTP over UDP for the chosen profile and keeps the returned RTSP URI string.
    /// </summary>
    private void GetStreamUri()
    {
      StreamSetup streamSetup = new StreamSetup
      {
        Stream = StreamType.RTPUnicast,
        Transport = new Transport
        {
          Protocol = TransportProtocol.UDP
        }
      };

      var t = MediaClient.GetStreamUriAsync(streamSetup, Profile.token);
      t.Wait();
      RTSPUri = t.Result.Uri;
      Console.WriteLine("RTSP URL: " + RTSPUri);
    }

    private void GetSnapshotUri()
    {
      // Optional to take snapshots
      var t = MediaClient.GetSnapshotUriAsync(Profile.token);
      t.Wait();
      SnapshotUri = t.Result;
    }

    private void GetProfile()
    {
      var t = MediaClient.GetProfilesAsync();
      t.Wait();
      // Takes the first profile; an empty list throws, and InitializeCamera reports that through
      // OnError.
      Profile = t.Result.Profiles[0];
    }

    private void GetClients(CameraSettings configSettings)
    {
      CameraUser = configSettings.Username;
      CameraPass = configSettings.Password;

      var discoveryUrl = new Uri("http://" + configSettings.IPAddress + ":" + configSettings.OnVifPort + @"/onvif/device_service");

      var mediaUri = configSettings.IPAddress + ":" + configSettings.OnVifPort + @"/onvif/device_service";

      using (var t = OnvifClientFactory.CreateDeviceClientAsync(discoveryUrl, CameraUser, CameraPass))
      {
        t.Wait();
        DeviceClient = t.Result;
      }

      // Kept for TakeSnapshot's HTTP request; it is set only after the device client is created,
      // so a failure there leaves snapshots disabled.
      Credentials = new NetworkCredential(CameraUser, CameraPass);

      using (var t = OnvifClientFactory.CreateMediaClientAsync(mediaUri, CameraUser, CameraPass))
      {
        t.Wait();
        MediaClient = t.Result;
      }
    }

    /// <summary>
    /// Sets the device clock manually to the current UTC date and time to the second, with the
    /// settings' Timezone as TZ; the true argument is the daylight-savings flag.
    /// </summary>
    private async Task SetSystemDateAndTime(CameraSettings configSettings, Profile profile)
    {
      DateTimeOffset now = DateTimeOffset.UtcNow;
      var deviceTime = new Onvif.Core.Client.Common.DateTime
      {
        Date = new Date
        {
          Day = now.Day,
          Month = now.Month,
          Year = now.Year
        },
        Time = new Time
        {
          Hour = now.Hour,
          Minute = now.Minute,
          Second = now.Second
        }
      };

      var timeZone = new Onvif.Core.Client.Common.TimeZone
      {
        TZ = configSettings.Timezone
      };

      await DeviceClient.SetSystemDateAndTimeAsync(SetDateTimeType.Manual, true, timeZone, deviceTime);
    }

    /// <summary>
    /// Returns a completed task if InitializeCamera never reached the credentials. Otherwise a pool
    /// task fetches the snapshot URI over HTTP/1.0 without keep-alive and writes it to filePath.
    /// Errors are only logged, so the task still completes normally.
    /// </summary>
    public Task TakeSnapshot(string filePath)
    {
      if (Credentials != null)
      {
        return Task.Factory.StartNew(() =>
        {
          try
          {
            HttpWebRequest snapshotRequest = (HttpWebRequest)WebRequest.Create(SnapshotUri.Uri);
            snapshotRequest.Credentials = Credentials;
            snapshotRequest.KeepAlive = false;
            snapshotRequest.ProtocolVersion = HttpVersion.Version10;
            using (Stream snapshotStream = snapshotRequest.GetResponse().GetResponseStream())
            {
              using (FileStream fileStream = File.Create(filePath))
              {
                snapshotStream.CopyTo(fileStream);
              }
            }
          }
          catch (Exception ex)
          {
            // device does not support snapshots or is password protected
            Logger.WriteLine(ex.Message);
          }
        });
      }

      return Task.CompletedTask;
    }
    /// <summary>
    /// Reads the profile's current encoder configuration, overwrites the size, rate control, GOV
    /// length and quality, and writes it back; RateControl and H264 must already be present in the
    /// fetched configuration.
    /// </summary>
    private async Task GetSetVideoEncoderConfiguration(CameraSettings configSettings, Profile profile)
    {
      //Get Configurations
      VideoEncoderConfiguration = await MediaClient.GetVideoEncoderConfigurationAsync(profile.VideoEncoderConfiguration.token);

      // Update configuration
      VideoEncoderConfiguration.Resolution = new VideoResolution();
      VideoEncoderConfiguration.Resolution.Width = configSettings.Width;
      VideoEncoderConfiguration.Resolution.Height = configSettings.Height;
      VideoEncoderConfiguration.RateControl.FrameRateLimit = configSettings.FPS;
      VideoEncoderConfiguration.RateControl.BitrateLimit = configSettings.Bitrate;
      VideoEncoderConfiguration.RateControl.EncodingInterval = configSettings.EncodingInterval;
      VideoEncoderConfiguration.H264.GovLength = configSettings.GOVLength;
      VideoEncoderConfiguration.Quality = configSettings.Quality;

      // Set the updated configurations
      await MediaClient.SetVideoEncoderConfigurationAsync(VideoEncoderConfiguration, true);

      Console.WriteLine("Video encoder settings updated successfully.");
    }
  }
}
