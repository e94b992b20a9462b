/*
 * Stand-in for the device platform layer that a real app's platform library gives (no device here).
 * It builds on DebugPlatformServices, so its files live in the folder given to it; it measures time
 * with the machine's clock, hands out the service stand-in as its web poster, and has methods that
 * raise the device's events as the device would.
 */
using System.Diagnostics;
using Xamarin.InsightsCore;

namespace Stubs
{
	class DeviceStopwatch : Stopwatch, IStopwatch
	{
	}

	class PlatformStandIn : DebugPlatformServices
	{
		public readonly ServiceStandIn Service;

		public PlatformStandIn (string folder, ServiceStandIn service) : base (folder)
		{
			Service = service;
		}

		public override IWebPoster CreateWebPoster () => Service;
		public override IStopwatch CreateStopwatch () => new DeviceStopwatch ();

		public void Crash (Exception exception) => OnUnhandledException (exception);
		public void FailInternally (Exception exception, bool disableInsights) => OnInternalException (exception, disableInsights);
		public void SetBackgrounded (bool backgrounded) => OnBackgroundStateChange (backgrounded);
		public void Terminate () => OnTerminating ();
		public void CrashNatively (byte[] blob, string type) => OnNewCrashBlob (blob, type);
		public void ChangeNetwork (FuzzyNetworkState state) => OnNetworkChanged (state);
	}
}
