using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xamarin.InsightsCore.Json;

namespace Xamarin.InsightsCore
{
    /// <summary>
    /// The project's own portable platform for running without a device: files live in one folder,
    /// hashes are SHA-256 hex, device info is read from the running machine, and the web poster,
    /// stopwatch and exception processor are the DebugMode classes below.
    /// </summary>
    internal class DebugPlatformServices : IPlatformServices
    {
        readonly string folder;

        public event EventHandler<PortableUnhandledExceptionEventArgs> InternalException;
        public event EventHandler<PortableUnhandledExceptionEventArgs> UnhandledException;
        public event EventHandler<BackgroundStateChangeEventArgs> BackgroundStateChange;
        public event EventHandler Terminating;
        public event EventHandler<PortableCrashBlobEventArgs> NewCrashBlob;
        public event EventHandler<FuzzyNetworkChangeEventArgs> NetworkChanged;

        public DebugPlatformServices(string folder = null)
        {
            this.folder = folder ?? Path.Combine(Path.GetTempPath(), "debug-platform");
            Directory.CreateDirectory(this.folder);
        }

        public virtual IWebPoster CreateWebPoster() => new DebugModeWebPoster();
        public virtual IStopwatch CreateStopwatch() => new DebugModeStopWatch();
        public IExceptionProcessor CreateExceptionProcessor() => new DebugModeExceptionProcessor();

        public IEnumerable<string> GetDirectoryListing() => Directory.GetFiles(folder).Select(Path.GetFileName);
        // Strict UTF-8, so a file that is not text fails to read.
        public string ReadFile(string id) => File.ReadAllText(Path.Combine(folder, id), new UTF8Encoding(false, true));
        public void WriteFile(string id, string text) => File.WriteAllText(Path.Combine(folder, id), text);
        public void DeleteFile(string id) => File.Delete(Path.Combine(folder, id));

        public void LogDebug(string text) => Console.WriteLine(text);
        public void Ready()
        {
        }

        public string GenerateHash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

        public Task<DeviceInfoData> GetDeviceInfoData() => Task.FromResult(new DeviceInfoData {
            OsVersion = Environment.OSVersion.VersionString,
            Model = Environment.MachineName,
            Locale = CultureInfo.CurrentCulture.Name,
            ProcessorCount = Environment.ProcessorCount
        });

        public void EmitInternalException(Exception exception) => OnInternalException(exception, false);

        protected void OnInternalException(Exception exception, bool disableInsights) =>
            InternalException?.Invoke(this, new PortableUnhandledExceptionEventArgs { Exception = exception, DisableInsights = disableInsights });
        protected void OnUnhandledException(Exception exception) =>
            UnhandledException?.Invoke(this, new PortableUnhandledExceptionEventArgs { Exception = exception });
        protected void OnBackgroundStateChange(bool backgrounded) =>
            BackgroundStateChange?.Invoke(this, new BackgroundStateChangeEventArgs { IsBackgrounded = backgrounded });
        protected void OnTerminating() => Terminating?.Invoke(this, EventArgs.Empty);
        protected void OnNewCrashBlob(byte[] blob, string type) =>
            NewCrashBlob?.Invoke(this, new PortableCrashBlobEventArgs { Blob = blob, BlobType = type });
        protected void OnNetworkChanged(FuzzyNetworkState state) =>
            NetworkChanged?.Invoke(this, new FuzzyNetworkChangeEventArgs { State = state });
    }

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
