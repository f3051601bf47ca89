// Stand-in for the clients of the Onvif.Core package (not served here): only the calls that
// src/OnVif/EntityHelper.cs makes, each a SOAP 1.2 request over HTTP with a WS-Security UsernameToken digest.
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Onvif.Core.Client.Device;
using Onvif.Core.Client.Media;

namespace Onvif.Core.Client
{
    public static class OnvifClientFactory
    {
        public static Task<DeviceClient> CreateDeviceClientAsync(Uri uri, string username, string password)
        {
            return Task.FromResult(new DeviceClient(uri, username, password));
        }

        public static Task<MediaClient> CreateMediaClientAsync(string host, string username, string password)
        {
            return Task.FromResult(new MediaClient(new Uri("http://" + host), username, password));
        }
    }

    public abstract class SoapClient(Uri uri, string username, string password)
    {
        public static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
        public static readonly XNamespace Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        public static readonly XNamespace Wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        public static readonly XNamespace Tt = "http://www.onvif.org/ver10/schema";
        private static readonly HttpClient Http = new HttpClient();

        public static string PasswordDigest(byte[] nonce, string created, string password)
        {
            return Convert.ToBase64String(SHA1.HashData([.. nonce, .. Encoding.UTF8.GetBytes(created + password)]));
        }

        protected async Task<XElement> CallAsync(XElement request)
        {
            byte[] nonce = RandomNumberGenerator.GetBytes(16);
            string created = System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            XElement envelope = new XElement(Soap + "Envelope",
                new XElement(Soap + "Header",
                    new XElement(Wsse + "Security",
                        new XElement(Wsse + "UsernameToken",
                            new XElement(Wsse + "Username", username),
                            new XElement(Wsse + "Password", new XAttribute("Type", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest"), PasswordDigest(nonce, created, password)),
                            new XElement(Wsse + "Nonce", Convert.ToBase64String(nonce)),
                            new XElement(Wsu + "Created", created)))),
                new XElement(Soap + "Body", request));
            using HttpResponseMessage response = await Http.PostAsync(uri, new StringContent(envelope.ToString(), Encoding.UTF8, "application/soap+xml"));
            string text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"{request.Name.LocalName} answered {(int)response.StatusCode}: {text}");
            }
            XElement answer = XDocument.Parse(text).Root.Element(Soap + "Body").Elements().First();
            if (answer.Name == Soap + "Fault")
            {
                throw new InvalidOperationException($"{request.Name.LocalName} answered a SOAP fault: {answer.Value}");
            }
            return answer;
        }
    }
}

namespace Onvif.Core.Client.Device
{
    using Onvif.Core.Client.Common;

    public class DeviceClient(Uri uri, string username, string password) : SoapClient(uri, username, password)
    {
        public static readonly XNamespace Tds = "http://www.onvif.org/ver10/device/wsdl";

        public Task SetSystemDateAndTimeAsync(SetDateTimeType dateTimeType, bool daylightSavings, TimeZone timeZone, DateTime utcDateTime)
        {
            return CallAsync(new XElement(Tds + "SetSystemDateAndTime",
                new XElement(Tds + "DateTimeType", dateTimeType),
                new XElement(Tds + "DaylightSavings", daylightSavings),
                new XElement(Tds + "TimeZone", new XElement(Tt + "TZ", timeZone.TZ)),
                new XElement(Tds + "UTCDateTime",
                    new XElement(Tt + "Time", new XElement(Tt + "Hour", utcDateTime.Time.Hour), new XElement(Tt + "Minute", utcDateTime.Time.Minute), new XElement(Tt + "Second", utcDateTime.Time.Second)),
                    new XElement(Tt + "Date", new XElement(Tt + "Year", utcDateTime.Date.Year), new XElement(Tt + "Month", utcDateTime.Date.Month), new XElement(Tt + "Day", utcDateTime.Date.Day)))));
        }
    }
}

namespace Onvif.Core.Client.Media
{
    using Onvif.Core.Client.Common;

    public class GetProfilesResponse
    {
        public Profile[] Profiles { get; set; }
    }

    public class MediaClient(Uri uri, string username, string password) : SoapClient(uri, username, password)
    {
        public static readonly XNamespace Trt = "http://www.onvif.org/ver10/media/wsdl";

        public async Task<GetProfilesResponse> GetProfilesAsync()
        {
            XElement answer = await CallAsync(new XElement(Trt + "GetProfiles"));
            return new GetProfilesResponse
            {
                Profiles = answer.Elements(Trt + "Profiles").Select(profile => new Profile
                {
                    token = (string)profile.Attribute("token"),
                    VideoEncoderConfiguration = VideoEncoderConfiguration.FromXml(profile.Element(Tt + "VideoEncoderConfiguration"))
                }).ToArray()
            };
        }

        public Task<MediaUri> GetSnapshotUriAsync(string profileToken)
        {
            return GetUriAsync(new XElement(Trt + "GetSnapshotUri", new XElement(Trt + "ProfileToken", profileToken)));
        }

        public Task<MediaUri> GetStreamUriAsync(StreamSetup streamSetup, string profileToken)
        {
            return GetUriAsync(new XElement(Trt + "GetStreamUri",
                new XElement(Trt + "StreamSetup",
                    new XElement(Tt + "Stream", streamSetup.Stream.ToString().Replace("RTP", "RTP-")),
                    new XElement(Tt + "Transport", new XElement(Tt + "Protocol", streamSetup.Transport.Protocol))),
                new XElement(Trt + "ProfileToken", profileToken)));
        }

        public async Task<VideoEncoderConfiguration> GetVideoEncoderConfigurationAsync(string configurationToken)
        {
            XElement answer = await CallAsync(new XElement(Trt + "GetVideoEncoderConfiguration", new XElement(Trt + "ConfigurationToken", configurationToken)));
            return VideoEncoderConfiguration.FromXml(answer.Element(Trt + "Configuration"));
        }

        public Task SetVideoEncoderConfigurationAsync(VideoEncoderConfiguration configuration, bool forcePersistence)
        {
            return CallAsync(new XElement(Trt + "SetVideoEncoderConfiguration",
                configuration.ToXml(Trt + "Configuration"),
                new XElement(Trt + "ForcePersistence", forcePersistence)));
        }

        private async Task<MediaUri> GetUriAsync(XElement request)
        {
            XElement answer = await CallAsync(request);
            return new MediaUri { Uri = (string)answer.Element(Trt + "MediaUri").Element(Tt + "Uri") };
        }
    }
}
