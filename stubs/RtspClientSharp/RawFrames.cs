// Stand-in for the frame types of the RtspClientSharp package (not served here): the members that
// src/OnVif/EntityHelper.cs and src/RtspClientExample/RtspClientAPI.cs use.
namespace RtspClientSharp.RawFrames
{
    public abstract class RawFrame(DateTime timestamp, ArraySegment<byte> frameSegment)
    {
        public DateTime Timestamp { get; } = timestamp;
        public ArraySegment<byte> FrameSegment { get; } = frameSegment;
    }
}

namespace RtspClientSharp.RawFrames.Video
{
    // NAL units joined with 00 00 00 01 start codes; SPS and PPS are kept apart, in SpsPpsSegment
    public abstract class RawH264Frame(DateTime timestamp, ArraySegment<byte> frameSegment) : RawFrame(timestamp, frameSegment);

    public class RawH264IFrame(DateTime timestamp, ArraySegment<byte> frameSegment, ArraySegment<byte> spsPpsSegment) : RawH264Frame(timestamp, frameSegment)
    {
        public ArraySegment<byte> SpsPpsSegment { get; } = spsPpsSegment;
    }

    public class RawH264PFrame(DateTime timestamp, ArraySegment<byte> frameSegment) : RawH264Frame(timestamp, frameSegment);
}
