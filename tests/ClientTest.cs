/*
 * Joins the client as a platform library does, for each test on its own: a platform stand-in on a
 * fresh folder as Device.PlatformServices and a Core on a WebApi that posts to the service stand-in.
 */
using System.Reflection;
using Stubs;
using Xamarin.InsightsCore;
using Xunit;

[assembly: CollectionBehavior (DisableTestParallelization = true)]

namespace Tests
{
	public abstract class ClientTest
	{
		internal readonly ServiceStandIn service = new ServiceStandIn ();
		internal readonly PlatformStandIn platform;
		protected readonly string folder = Directory.CreateTempSubdirectory ("client-test").FullName;

		protected ClientTest ()
		{
			platform = new PlatformStandIn (folder, service);
			Device.PlatformServices = platform;
		}

		internal Core Start (string apiKey = "key")
		{
			var core = new Core ();
			core.Initialize (new WebApi (apiKey, service, new NetworkAvailability (), "localhost"));
			return core;
		}

		// Runs a communication pass, then joins the payloads that reached the endpoint.
		internal string Sent (Core core, string endpoint)
		{
			core.PurgeAllPendingData ().Wait ();
			return Arrived (endpoint);
		}

		internal string Arrived (string endpoint) => string.Join ("\n", service.Received (endpoint).Select (post => post.Payload));

		internal string Files (string suffix) => string.Join ("\n", platform.GetDirectoryListing ().Where (name => name.EndsWith (suffix)).Select (platform.ReadFile));

		internal static bool Eventually (Func<bool> condition, int seconds = 3)
		{
			var end = DateTime.UtcNow.AddSeconds (seconds);
			while (!condition () && DateTime.UtcNow < end) {
				Thread.Sleep (50);
			}
			return condition ();
		}

		// Moves the recorded start back, as if the client had been running for a minute.
		internal static void Age (Core core) => typeof (Core).GetField ("startupTime", BindingFlags.NonPublic | BindingFlags.Instance).SetValue (core, Utilities.GetMillisecondsSinceEpoch () - 60000);
	}
}
