// Stand-in for Mirror.NetworkTime: the server clock is the loop's unscaled time since the server started; the client
// of this process reads the same clock (no latency, so rtt and offset are zero).
using UnityEngine;

namespace Mirror
{
    public static partial class NetworkTime
    {
        public static double localTime => Time.unscaledTimeAsDouble;
        public static double time => NetworkServer.active ? Time.unscaledTimeAsDouble - NetworkServer.startTime : localTime;
        public static double predictedTime => time;
        public static double offset => 0;
        public static double rtt => 0;
    }
}
