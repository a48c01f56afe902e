// Stand-in for Mirror.NetworkTime: the server clock is the loop's unscaled time since the server started; the client
// of this process reads the same clock.
using UnityEngine;

namespace Mirror
{
    public static partial class NetworkTime
    {
        public static double localTime => Time.unscaledTimeAsDouble;
        public static double time => NetworkServer.active ? Time.unscaledTimeAsDouble - NetworkServer.startTime : localTime;
    }
}
