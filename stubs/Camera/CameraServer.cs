// Stand-in for an ONVIF IP camera (a device): ONVIF over HTTP on 127.0.0.1:8899, checked against the
// UsernameToken digest of admin/admin, and RTSP on 127.0.0.1:8554 with H.264 that ffmpeg makes from its test source.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using static Onvif.Core.Client.SoapClient;
using static Onvif.Core.Client.Media.MediaClient;

namespace Camera
{
    public sealed class CameraServer : IDisposable
    {
        public const int HttpPort = 8899;
        public const int RtspPort = 8554;
        private const string Sdp = "v=0\r\no=- 0 0 IN IP4 127.0.0.1\r\ns=Camera\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\nm=video 0 RTP/AVP 96\r\na=rtpmap:96 H264/90000\r\na=fmtp:96 packetization-mode=1\r\na=control:track1\r\n";
        private readonly HttpListener _http = new HttpListener();
        private readonly TcpListener _rtsp = new TcpListener(IPAddress.Loopback, RtspPort);
        private readonly List<Process> _streams = new List<Process>();
        private XElement _encoder = XElement.Parse($"<VideoEncoderConfiguration xmlns='{Tt}' token='encoder1'><Name>VideoEncoder1</Name><UseCount>1</UseCount><Encoding>H264</Encoding>"
            + "<Resolution><Width>640</Width><Height>480</Height></Resolution><Quality>3</Quality><RateControl><FrameRateLimit>25</FrameRateLimit><EncodingInterval>1</EncodingInterval>"
            + "<BitrateLimit>1000</BitrateLimit></RateControl><H264><GovLength>25</GovLength><H264Profile>Main</H264Profile></H264></VideoEncoderConfiguration>");

        public CameraServer()
        {
            _encoder.Attribute("xmlns").Remove();
            _http.Prefixes.Add($"http://127.0.0.1:{HttpPort}/");
            _http.AuthenticationSchemeSelectorDelegate = request => request.HttpMethod == "GET" ? AuthenticationSchemes.Basic : AuthenticationSchemes.Anonymous;
            _http.Start();
            _rtsp.Start();
            _ = ServeHttpAsync();
            _ = ServeRtspAsync();
        }

        public void Dispose()
        {
            _http.Close();
            _rtsp.Stop();
            lock (_streams)
            {
                _streams.ForEach(ffmpeg => ffmpeg.Kill());
            }
        }

        private int Setting(string name)
        {
            return (int)_encoder.Descendants(Tt + name).First();
        }

        private static Process Ffmpeg(string arguments)
        {
            return Process.Start(new ProcessStartInfo("ffmpeg", "-nostdin -loglevel error " + arguments) { RedirectStandardOutput = true });
        }

        private async Task ServeHttpAsync()
        {
            while (true)
            {
                HttpListenerContext context = await _http.GetContextAsync();
                MemoryStream answer = new MemoryStream();
                if (context.Request.HttpMethod == "GET" && context.User?.Identity is not HttpListenerBasicIdentity { Name: "admin", Password: "admin" })
                {
                    context.Response.StatusCode = 401;
                }
                else if (context.Request.HttpMethod == "GET")
                {
                    // Each snapshot is a new ffmpeg test-pattern frame at the held resolution, not
                    // a picture from a sensor as an ONVIF camera returns. The request gets here
                    // only after Basic authentication as admin/admin.
                    Console.WriteLine("GET " + context.Request.Url.AbsolutePath);
                    using Process ffmpeg = Ffmpeg($"-f lavfi -i testsrc=size={Setting("Width")}x{Setting("Height")} -frames:v 1 -f mjpeg -");
                    await ffmpeg.StandardOutput.BaseStream.CopyToAsync(answer);
                }
                else
                {
                    XElement body;
                    try
                    {
                        body = Answer(XDocument.Load(context.Request.InputStream).Root, context.Request.Url.Host);
                    }
                    catch (Exception e)
                    {
                        context.Response.StatusCode = 400;
                        body = new XElement(Soap + "Fault", new XElement(Soap + "Code", new XElement(Soap + "Value", "soap:Sender")), new XElement(Soap + "Reason", new XElement(Soap + "Text", e.Message)));
                    }
                    new XElement(Soap + "Envelope", new XElement(Soap + "Body", body)).Save(answer);
                }
                await context.Response.OutputStream.WriteAsync(answer.ToArray());
                context.Response.Close();
            }
        }

        private XElement Answer(XElement envelope, string host)
        {
            XElement action = envelope.Element(Soap + "Body").Elements().First();
            Console.WriteLine(action.Name.LocalName + string.Concat(action.Descendants().Where(e => !e.HasElements).Select(e => $" {e.Name.LocalName}={e.Value}")));
            XElement user = envelope.Descendants(Wsse + "UsernameToken").First();
            if ((string)user.Element(Wsse + "Username") != "admin" || (string)user.Element(Wsse + "Password") != PasswordDigest(Convert.FromBase64String((string)user.Element(Wsse + "Nonce")), (string)user.Element(Wsu + "Created"), "admin"))
            {
                throw new UnauthorizedAccessException("Sender not authorized");
            }
            XElement response = new XElement(action.Name + "Response");
            switch (action.Name.LocalName)
            {
                case "GetProfiles":
                    // GetProfiles always answers one profile that holds only the encoder
                    // configuration, whereas an ONVIF device's profiles also carry a video source
                    // configuration and others.
                    response.Add(new XElement(Trt + "Profiles", new XAttribute("token", "profile1"), new XElement(Tt + "Name", "Profile1"), new XElement(_encoder) { Name = Tt + "VideoEncoderConfiguration" }));
                    break;
                case "GetSnapshotUri":
                    response.Add(new XElement(Trt + "MediaUri", new XElement(Tt + "Uri", $"http://{host}:{HttpPort}/snapshot.jpg")));
                    break;
                case "GetStreamUri":
                    response.Add(new XElement(Trt + "MediaUri", new XElement(Tt + "Uri", $"rtsp://{host}:{RtspPort}/stream")));
                    break;
                case "GetVideoEncoderConfiguration":
                    response.Add(new XElement(_encoder) { Name = Trt + "Configuration" });
                    break;
                // Any configuration whose first Width is above zero replaces the held one as sent,
                // so its other values go unchecked. An ONVIF device checks them against its
                // encoder options and faults on unsupported ones.
                case "SetVideoEncoderConfiguration" when (int)action.Descendants(Tt + "Width").First() > 0:
                    _encoder = action.Element(Trt + "Configuration");
                    break;
                // Any non-empty TZ is accepted and the request is then dropped, so neither the
                // time zone nor the clock changes, unlike an ONVIF device, which applies them.
                case "SetSystemDateAndTime" when (string)action.Descendants(Tt + "TZ").First() != "":
                    break;
                default:
                    throw new NotSupportedException(action.Name.LocalName + " is not supported");
            }
            return response;
        }

        private async Task ServeRtspAsync()
        {
            while (true)
            {
                _ = ServeRtspClientAsync(await _rtsp.AcceptTcpClientAsync());
            }
        }

        private async Task ServeRtspClientAsync(TcpClient client)
        {
            Process ffmpeg = null;
            int port = 0;
            using (client)
            {
                try
                {
                    StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                    for (string request = await reader.ReadLineAsync(); request != null; request = await reader.ReadLineAsync())
                    {
                        Console.WriteLine(request);
                        string headers = "";
                        for (string line = await reader.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
                        {
                            headers += line + "\r\n";
                        }
                        // Every reply carries Session: 1 and the session a request names is never
                        // checked. An RTSP server instead hands out a session identifier at SETUP
                        // and refuses requests that name another.
                        string answer = "RTSP/1.0 200 OK\r\n" + Regex.Match(headers, @"CSeq: *\d+").Value + "\r\nSession: 1\r\n";
                        switch (request.Split(' ')[0])
                        {
                            case "OPTIONS":
                                answer += "Public: OPTIONS, DESCRIBE, SETUP, PLAY, TEARDOWN\r\n\r\n";
                                break;
                            case "DESCRIBE":
                                answer += $"Content-Type: application/sdp\r\nContent-Length: {Sdp.Length}\r\n\r\n{Sdp}";
                                break;
                            case "SETUP":
                                port = int.Parse(Regex.Match(headers, @"client_port=(\d+)").Groups[1].Value);
                                answer += $"Transport: RTP/AVP;unicast;client_port={port}-{port + 1}\r\n\r\n";
                                break;
                            case "PLAY":
                                ffmpeg?.Kill();
                                ffmpeg = Ffmpeg($"-re -f lavfi -i testsrc=size={Setting("Width")}x{Setting("Height")}:rate={Setting("FrameRateLimit")} -pix_fmt yuv420p -c:v libx264 -preset ultrafast -bf 0 -g {Setting("GovLength")} "
                                    + $"-b:v {Setting("BitrateLimit")}k -x264-params repeat-headers=1 -bsf:v filter_units=remove_types=6 -f rtp rtp://{((IPEndPoint)client.Client.RemoteEndPoint).Address}:{port}");
                                lock (_streams)
                                {
                                    _streams.Add(ffmpeg);
                                }
                                answer += "Range: npt=0.000-\r\n\r\n";
                                break;
                            case "TEARDOWN":
                                ffmpeg?.Kill();
                                answer += "\r\n";
                                break;
                            default:
                                answer = answer.Replace("200 OK", "405 Method Not Allowed") + "\r\n";
                                break;
                        }
                        await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes(answer));
                    }
                }
                catch (IOException)
                {
                }
                finally
                {
                    ffmpeg?.Kill();
                    lock (_streams)
                    {
                        _streams.Remove(ffmpeg);
                    }
                }
            }
        }
    }
}
