// Stand-in for the client of the RtspClientSharp package (not served here): RTSP/1.0 over TCP
// (DESCRIBE, SETUP, PLAY), H.264 over RTP/UDP as RFC 6184 packs it (single NAL units, STAP-A, FU-A).
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using RtspClientSharp.RawFrames;
using RtspClientSharp.RawFrames.Video;

namespace RtspClientSharp
{
    public enum RtpTransportProtocol { UDP }

    public class ConnectionParameters(Uri connectionUri)
    {
        public Uri ConnectionUri { get; } = connectionUri;
        /// <summary>
        /// RtpTransport is never read and its enum has only UDP. In RtspClientSharp it also offers
        /// TCP, the default, and multicast, and the client uses the chosen one.
        /// </summary>
        public RtpTransportProtocol RtpTransport { get; set; } = RtpTransportProtocol.UDP;
    }

    public class RtspClient(ConnectionParameters connectionParameters) : IDisposable
    {
        private static readonly TimeSpan ReceiveTimeout = TimeSpan.FromSeconds(5);
        private static readonly byte[] StartCode = [0, 0, 0, 1];
        private readonly TcpClient _tcp = new TcpClient();
        private readonly UdpClient _udp = new UdpClient(0);
        private readonly MemoryStream _frame = new MemoryStream();
        private readonly MemoryStream _fragment = new MemoryStream();
        private StreamReader _reader;
        private int _cseq;
        private byte[] _sps;
        private byte[] _pps;
        private bool _idr;

        public event EventHandler<RawFrame> FrameReceived;

        public async Task ConnectAsync(CancellationToken token)
        {
            Uri uri = connectionParameters.ConnectionUri;
            // No credentials are taken or sent, unlike RtspClientSharp, whose ConnectionParameters
            // carry a NetworkCredential used to answer Basic or Digest challenges. Here a 401
            // makes ConnectAsync throw InvalidOperationException.
            await _tcp.ConnectAsync(uri.Host, uri.Port < 0 ? 554 : uri.Port, token);
            _reader = new StreamReader(_tcp.GetStream(), Encoding.ASCII);
            string sdp = await RequestAsync("DESCRIBE", uri, "Accept: application/sdp\r\n", token);
            // Only the first video track is set up and no audio is received, while RtspClientSharp
            // also delivers audio frames.
            string control = Regex.Match(sdp[sdp.IndexOf("m=video")..], @"a=control:(\S+)").Groups[1].Value;
            Uri track = new Uri(new Uri(uri.ToString().TrimEnd('/') + "/"), control);
            int port = ((System.Net.IPEndPoint)_udp.Client.LocalEndPoint).Port;
            string setup = await RequestAsync("SETUP", track, $"Transport: RTP/AVP;unicast;client_port={port}-{port + 1}\r\n", token);
            string session = Regex.Match(setup, @"Session: *([^;\r\n]+)").Groups[1].Value;
            await RequestAsync("PLAY", uri, $"Session: {session}\r\nRange: npt=0.000-\r\n", token);
        }

        public async Task ReceiveAsync(CancellationToken token)
        {
            while (true)
            {
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(ReceiveTimeout);
                UdpReceiveResult packet;
                try
                {
                    packet = await _udp.ReceiveAsync(timeout.Token);
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    throw new TimeoutException($"No RTP packet for {ReceiveTimeout.TotalSeconds} s");
                }
                ReadPacket(packet.Buffer);
            }
        }

        public void Dispose()
        {
            _tcp.Dispose();
            _udp.Dispose();
        }

        private async Task<string> RequestAsync(string method, Uri uri, string headers, CancellationToken token)
        {
            byte[] request = Encoding.ASCII.GetBytes($"{method} {uri} RTSP/1.0\r\nCSeq: {++_cseq}\r\n{headers}\r\n");
            await _tcp.GetStream().WriteAsync(request, token);
            string status = await _reader.ReadLineAsync(token);
            StringBuilder response = new StringBuilder();
            for (string line = await _reader.ReadLineAsync(token); !string.IsNullOrEmpty(line); line = await _reader.ReadLineAsync(token))
            {
                response.Append(line).Append("\r\n");
            }
            Match length = Regex.Match(response.ToString(), @"Content-Length: *(\d+)");
            if (length.Success)
            {
                char[] body = new char[int.Parse(length.Groups[1].Value)];
                await _reader.ReadBlockAsync(body, token);
                response.Append(body);
            }
            if (status?.Split(' ')[1] != "200")
            {
                throw new InvalidOperationException($"RTSP {method} answered: {status}");
            }
            return response.ToString();
        }

        private void ReadPacket(byte[] packet)
        {
            int offset = 12 + 4 * (packet[0] & 0x0F);
            if ((packet[0] & 0x10) != 0)
            {
                offset += 4 + 4 * (packet[offset + 2] << 8 | packet[offset + 3]);
            }
            int end = packet.Length - ((packet[0] & 0x20) != 0 ? packet[^1] : 0);
            int type = packet[offset] & 0x1F;
            if (type == 24)
            {
                for (int i = offset + 1; i + 2 < end; i += 2 + (packet[i] << 8 | packet[i + 1]))
                {
                    ReadNal(packet.AsSpan(i + 2, packet[i] << 8 | packet[i + 1]));
                }
            }
            else if (type == 28)
            {
                if ((packet[offset + 1] & 0x80) != 0)
                {
                    _fragment.SetLength(0);
                    _fragment.WriteByte((byte)(packet[offset] & 0xE0 | packet[offset + 1] & 0x1F));
                }
                _fragment.Write(packet, offset + 2, end - offset - 2);
                if ((packet[offset + 1] & 0x40) != 0)
                {
                    ReadNal(_fragment.GetBuffer().AsSpan(0, (int)_fragment.Length));
                }
            }
            else
            {
                ReadNal(packet.AsSpan(offset, end - offset));
            }
            if ((packet[1] & 0x80) != 0 && _frame.Length > 0)
            {
                ArraySegment<byte> segment = _frame.ToArray();
                RawFrame frame = _idr && _sps != null && _pps != null
                    ? new RawH264IFrame(DateTime.Now, segment, (byte[])[.. StartCode, .. _sps, .. StartCode, .. _pps])
                    : new RawH264PFrame(DateTime.Now, segment);
                _frame.SetLength(0);
                _idr = false;
                FrameReceived?.Invoke(this, frame);
            }
        }

        private void ReadNal(ReadOnlySpan<byte> nal)
        {
            switch (nal[0] & 0x1F)
            {
                case 7:
                    _sps = nal.ToArray();
                    return;
                case 8:
                    _pps = nal.ToArray();
                    return;
                case 5:
                    _idr = true;
                    break;
            }
            _frame.Write(StartCode);
            _frame.Write(nal);
        }
    }
}
