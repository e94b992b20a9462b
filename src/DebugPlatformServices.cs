using System;
using System.Collections;
using System.Collections.Generic;
using Xamarin.InsightsCore.Json;

namespace Xamarin.InsightsCore
{
    internal class DebugModeStopWatch : IStopwatch
    {
        public void Start()
        {
        }

        public void Stop()
        {
        }

        public void Restart()
        {
        }

        public long ElapsedMilliseconds
        {
            get
            {
                // Timing is meaningless here, so elapsed time stays zero whatever Start, Stop or
                // Restart did.
                return 0;
            }
        }
    }

    internal class DebugModeWebPoster : IWebPoster
    {
        /// <summary>
        /// Switches that choose which keys TestPing puts in its response; both start false.
        /// </summary>
        public bool ShouldReturnPingTrue;
        public bool ShouldReturnNewDeviceInfoRequest;

        public DebugModeWebPoster()
        {
            ShouldReturnPingTrue = false;
            ShouldReturnNewDeviceInfoRequest = false;
        }

        public void WebPostBlob(string host, string apikey, ApiBlob blob)
        {
        }

        public void WebPostString(string endpoint, string json, WebPosterCompression compressionType = WebPosterCompression.None)
        {
        }

        /// <summary>
        /// Returns an empty dictionary unless a switch is set; each set switch adds its key with an
        /// empty value, so callers can only test whether the key is present.
        /// </summary>
        public IDictionary<string, string> TestPing(string host)
        {
            var response = new Dictionary<string, string>();
            if (ShouldReturnPingTrue) response["X-Pong"] = "";
            if (ShouldReturnNewDeviceInfoRequest) response["X-Request-DeviceInfo"] = "";
            return response;
        }

        public void WebPostStringWithCallback (string endpoint, string message, WebPostBlobWithCallbackCallback callback)
        {
        }
    }

    internal class DebugModeExceptionProcessor : IExceptionProcessor
    {
        public string GetStackTrace(Exception exception)
        {
            return exception.StackTrace;
        }

        public IDictionary GatherExtraDataForException(Exception exception)
        {
            // No extra data is gathered, so callers receive null rather than an empty dictionary.
            return null;
        }

        public IEnumerable<Log> GatherLogs()
        {
            // A new empty list is returned on each call.
            return new List<Log>();
        }

    }
}
