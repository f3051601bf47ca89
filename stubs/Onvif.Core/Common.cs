// Stand-in for the data types of the Onvif.Core package (not served here): only the members that
// src/OnVif/EntityHelper.cs uses, read from and written to ONVIF's XML (namespace tt).
using System.Xml.Linq;
using static Onvif.Core.Client.SoapClient;

namespace Onvif.Core.Client.Common
{
    public class Date
    {
        public int Year { get; set; }
        public int Month { get; set; }
        public int Day { get; set; }
    }

    public class Time
    {
        public int Hour { get; set; }
        public int Minute { get; set; }
        public int Second { get; set; }
    }

    public class DateTime
    {
        public Date Date { get; set; }
        public Time Time { get; set; }
    }

    public class TimeZone
    {
        public string TZ { get; set; }
    }

    /// <summary>
    /// Each of these three enums holds one member, while the ONVIF schema also has NTP,
    /// RTP-Multicast, and TCP, RTSP and HTTP respectively.
    /// </summary>
    public enum SetDateTimeType { Manual }

    public enum StreamType { RTPUnicast }

    public enum TransportProtocol { UDP }

    public class Transport
    {
        public TransportProtocol Protocol { get; set; }
    }

    public class StreamSetup
    {
        public StreamType Stream { get; set; }
        public Transport Transport { get; set; }
    }

    public class MediaUri
    {
        public string Uri { get; set; }
    }

    public class VideoResolution
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class VideoRateControl
    {
        public int FrameRateLimit { get; set; }
        public int EncodingInterval { get; set; }
        public int BitrateLimit { get; set; }
    }

    public class H264Configuration
    {
        public int GovLength { get; set; }
    }

    public class VideoEncoderConfiguration
    {
        // the camera's own XML, so that a write sends back the elements this class does not hold
        private XElement _xml;

        public string token { get; set; }
        public VideoResolution Resolution { get; set; }
        public float Quality { get; set; }
        public VideoRateControl RateControl { get; set; }
        public H264Configuration H264 { get; set; }

        internal static VideoEncoderConfiguration FromXml(XElement xml)
        {
            int Value(string name) => (int)xml.Descendants(Tt + name).First();
            return new VideoEncoderConfiguration
            {
                _xml = xml,
                token = (string)xml.Attribute("token"),
                Resolution = new VideoResolution { Width = Value("Width"), Height = Value("Height") },
                Quality = (float)xml.Element(Tt + "Quality"),
                RateControl = new VideoRateControl { FrameRateLimit = Value("FrameRateLimit"), EncodingInterval = Value("EncodingInterval"), BitrateLimit = Value("BitrateLimit") },
                H264 = new H264Configuration { GovLength = Value("GovLength") }
            };
        }

        internal XElement ToXml(XName name)
        {
            // Only an instance made by FromXml can be written: one built with new holds no XML, so
            // ToXml throws here. The package's class instead serializes its own properties.
            XElement xml = new XElement(_xml) { Name = name };
            void Set(string element, object value) => xml.Descendants(Tt + element).First().SetValue(value);
            Set("Width", Resolution.Width);
            Set("Height", Resolution.Height);
            Set("Quality", Quality);
            Set("FrameRateLimit", RateControl.FrameRateLimit);
            Set("EncodingInterval", RateControl.EncodingInterval);
            Set("BitrateLimit", RateControl.BitrateLimit);
            Set("GovLength", H264.GovLength);
            xml.SetAttributeValue("token", token);
            return xml;
        }
    }

    public class Profile
    {
        public string token { get; set; }
        public VideoEncoderConfiguration VideoEncoderConfiguration { get; set; }
    }
}
