/*
 * The example start: does a platform library's part and no more. It sets the platform stand-in,
 * initializes Core with a WebApi on the service stand-in and a host on this machine, identifies a
 * user, tracks an event, times one, reports an exception, forces communication and prints what the
 * service stand-in received.
 */
using Stubs;
using Xamarin.InsightsCore;

var service = new ServiceStandIn ();
Device.PlatformServices = new PlatformStandIn (Path.Combine (Path.GetTempPath (), "example-platform"), service);

var core = new Core ();
core.Initialize (new WebApi ("example-key", service, new NetworkAvailability (), "http://localhost:8080/api"));
core.Identify ("user-1", "email", "user@example.com");
core.Track ("Opened", new Dictionary<string, string> { { "screen", "main" } });

var handle = core.TrackTime ("Loading");
handle.Start ();
Thread.Sleep (200);
handle.Stop ();

try {
	throw new InvalidOperationException ("example failure");
} catch (Exception e) {
	core.Report (e, "screen", "main");
}

core.ForceDataCommunication = true;
core.PurgeAllPendingData ().Wait ();

foreach (var post in service.Received ()) {
	Console.WriteLine ("{0}/{1}\n  {2}", post.Host, post.Endpoint, post.Payload);
}
