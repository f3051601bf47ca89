/*
 * Runs the RTSP client, taking its stream URL from the first argument if one is given.
 */
using RtspClientExample;

RtspClientAPI rtspClientAPI = new RtspClientAPI();
if (args.Length > 0)
{
    rtspClientAPI.RtspUrl = args[0];
}
await rtspClientAPI.Start();
