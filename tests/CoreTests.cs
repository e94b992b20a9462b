/*
 * One test for each thing Core does for a caller, run from its start through Core, WebApi and the
 * stand-ins, with the rules and error paths each rests on.
 */
using Xamarin.InsightsCore;
using Xunit;

namespace Tests
{
	/// <summary>
	/// xUnit builds a new instance for each test, giving each test a fresh folder and platform.
	/// Tests run one at a time because Device.PlatformServices is static.
	/// </summary>
	public class CoreTests : ClientTest
	{
		static Dictionary<string, string> Table (string key, string value) => new Dictionary<string, string> { { key, value } };

		[Fact]
		public void InitializeWithKeyRejectsEmptyKeyAndTracksStarted ()
		{
			var core = new Core ();
			// A whitespace key is rejected, and the same Core still accepts a real key afterwards.
			Assert.Throws<InvalidInitialization> (() => core.Initialize (" "));
			core.Initialize ("real-key");
			// Filtering on "track?apikey=real-key" matches the blob path format, so this selects
			// track posts sent with that key.
			Assert.Contains ("\"status\":\"Started\"", Sent (core, "track?apikey=real-key"));
		}

		[Fact]
		public void DebugKeyDropsEveryCall ()
		{
			var core = new Core ();
			core.Initialize (Insights.DebugModeKey);
			core.Track ("event");
			core.Identify ("user", "k", "v");
			core.Report (new Exception ());
			// Forcing communication means an empty result cannot come from the network state.
			core.ForceDataCommunication = true;
			// An empty prefix matches every endpoint, because Received filters with StartsWith.
			Assert.Empty (Sent (core, ""));
		}

		[Fact]
		public void SecondInitializeIsIgnored ()
		{
			var core = Start ("first");
			core.Initialize (new WebApi ("second", service, new NetworkAvailability (), "localhost"));
			core.Track ("event");
			Assert.Contains ("\"uid\":\"event\"", Sent (core, "track?apikey=first"));
			// The second WebApi is ignored, so nothing arrives under its key.
			Assert.Empty (Arrived ("track?apikey=second"));
		}

		[Fact]
		public void CallBeforeInitializeThrows ()
		{
			Assert.Throws<InsightsIsNotInitialized> (() => new Core ().Track ("event"));
		}

		[Fact]
		public void IdentifySendsOnlyChangedDataButAlwaysTheGuest ()
		{
			var core = Start ();
			core.Identify ("user", "email", "a@example.com");
			// The dictionary overload with the same data counts as unchanged, so only one identify
			// post arrives.
			core.Identify ("user", new Dictionary<string, string> { { "email", "a@example.com" } });
			Assert.Single (Sent (core, "identify").Split ('\n'));
			core.Identify ("user", "email", "b@example.com");
			core.Identify ("X-Xamarin-Identify-Guest", "k", "v");
			// The guest uid is posted both times despite unchanged data.
			core.Identify ("X-Xamarin-Identify-Guest", "k", "v");
			// Arrived counts every identify post so far: the first one, the changed email and the
			// two guest posts make 4.
			Assert.Equal (4, Sent (core, "identify").Split ('\n').Length);
			Assert.Contains ("\"email\":\"b@example.com\"", Arrived ("identify"));
		}

		[Fact]
		public void TrackReachesTheService ()
		{
			var core = Start ();
			core.Track ("Opened", Table ("screen", "main"));
			Assert.Contains ("\"uid\":\"Opened\",\"table\":{\"screen\":\"main\"}", Sent (core, "track"));
		}

		[Fact]
		public void TimedTrackSendsItsDuration ()
		{
			var core = Start ();
			var handle = core.TrackTime ("Loading", Table ("screen", "main"));
			handle.Start ();
			Thread.Sleep (120);
			// Before Stop is called, nothing named Loading is tracked.
			Assert.DoesNotContain ("Loading", Sent (core, "track"));
			handle.Stop ();
			// Cuts out the text between "Duration":" and the next quote.
			var duration = Sent (core, "track").Split ("\"Duration\":\"") [1].Split ('"') [0];
			// At least the 120 ms slept, with an upper bound of 5000 ms.
			Assert.InRange (long.Parse (duration), 120, 5000);
		}

		[Fact]
		public void ReportsCarryExtraDataAndSeverity ()
		{
			var core = Start ();
			var exception = new InvalidOperationException ("broken");
			core.Report (exception, new Dictionary<string, string> { { "screen", "main" } });
			core.Report (exception, "step", "2", ReportSeverity.Error);
			// A null exception sends nothing, so only two reports arrive.
			core.Report (null);
			Assert.Equal ("2", exception.Data ["step"]);
			var reports = Sent (core, "exception").Split ('\n');
			Assert.Equal (2, reports.Length);
			Assert.Contains ("\"message\":\"broken\"", reports [0]);
			// Without an explicit severity and tag, a report is sent as Warning with the tag
			// X-Handled-Exception.
			Assert.Contains ("\"severity\":\"Warning\",\"tag\":\"X-Handled-Exception\"", reports [0]);
			// The second report also carries "screen", so data passed to a report stays on the
			// exception's Data.
			Assert.Contains ("\"data\":{\"screen\":\"main\",\"step\":\"2\"}", reports [1]);
			Assert.Contains ("\"severity\":\"Error\"", reports [1]);
		}

		[Fact]
		public void CrashBlobsReachTheService ()
		{
			var core = Start ();
			core.ReportCrashBlob (new byte [] { 1, 2, 3 }, "minidump");
			platform.CrashNatively (new byte [] { 4 }, "tombstone");
			var blobs = Sent (core, "crashblob");
			// System.Text.Json writes byte arrays as base64: {1, 2, 3} becomes "AQID" and {4}
			// becomes "BA==".
			Assert.Contains ("\"type\":\"minidump\",\"blob\":\"AQID\"", blobs);
			Assert.Contains ("\"type\":\"tombstone\",\"blob\":\"BA==\"", blobs);
		}

		[Fact]
		public void UnhandledExceptionWritesNoteAndSaves ()
		{
			var core = Start ();
			// Holding communication keeps the queue in memory for the save to journal, instead of
			// it being posted.
			core.DisableDataCommunication = true;
			platform.Crash (new InvalidOperationException ("fatal"));
			Assert.Single (platform.GetDirectoryListing (), name => name == "xamPendingStartupCrashReport-key.note");
			var journal = Files (".journal");
			Assert.Contains ("\\u0022status\\u0022:\\u0022Crashed\\u0022", journal);
			Assert.Contains ("X-Unhandled-Exception", journal);

			// Later than five seconds after start the plain note is written; with catching off, none.
			Age (core);
			// With the start aged by a minute, a crash is no longer a startup crash.
			core.OnUnhandledException (new Exception ());
			Assert.Contains ("xamPendingCrashReport-key.note", platform.GetDirectoryListing ());
			var other = Start ("other");
			other.DisableExceptionCatching = true;
			// With catching off, no note named after this key may appear.
			other.OnUnhandledException (new Exception ());
			Assert.DoesNotContain (platform.GetDirectoryListing (), name => name.Contains ("other.note"));
		}

		[Theory]
		[InlineData ("xamPendingStartupCrashReport-key.note", true)]
		[InlineData ("xamPendingCrashReport-key.note", false)]
		public void PendingCrashNoteIsAnnouncedOnceAtNextStart (string note, bool startup)
		{
			var flags = new List<bool> ();
			EventHandler<bool> handler = (sender, atStartup) => flags.Add (atStartup);
			// An empty file is enough to act as a note.
			platform.WriteFile (note, "");
			// The event is static, so the handler is removed in finally to keep it from affecting
			// other tests.
			Insights.HasPendingCrashReport += handler;
			try {
				Start ();
				// A second start finds no note, so the handler is called exactly once.
				Start ("other");
			} finally {
				Insights.HasPendingCrashReport -= handler;
			}
			Assert.Equal (new [] { startup }, flags);
			Assert.DoesNotContain (note, platform.GetDirectoryListing ());
		}

		[Fact]
		public void InternalExceptionIsSavedAndCanDisableTheClient ()
		{
			var core = Start ();
			core.DisableDataCommunication = true;
			platform.EmitInternalException (new InvalidOperationException ("inside"));
			Assert.Contains ("inside", Files (".journal"));
			core.DisableDataCommunication = false;
			// Passing true for disableInsights stops the client, so later tracks never arrive.
			platform.FailInternally (new Exception (), true);
			core.Track ("after");
			Assert.DoesNotContain ("after", Sent (core, "track"));
		}

		[Fact]
		public void LifecycleEventsAreTracked ()
		{
			var core = Start ();
			platform.SetBackgrounded (true);
			platform.SetBackgrounded (false);
			var tracks = Sent (core, "track");
			Assert.Contains ("\"status\":\"Background\"", tracks);
			Assert.Contains ("\"status\":\"Resumed\"", tracks);
		}

		[Fact]
		public void TerminatingTracksAndSaves ()
		{
			var core = Start ();
			core.DisableDataCommunication = true;
			platform.Terminate ();
			// Written escaped, as in the crash journal.
			Assert.Contains ("\\u0022status\\u0022:\\u0022Terminated\\u0022", Files (".journal"));
		}

		[Fact]
		public void NetworkStateHoldsDataUntilOnlineOrForced ()
		{
			var core = Start ();
			platform.ChangeNetwork (FuzzyNetworkState.Offline);
			core.Track ("held");
			Assert.DoesNotContain ("held", Sent (core, "track"));
			// Forcing sends the held event while the network is still reported offline.
			core.ForceDataCommunication = true;
			Assert.Contains ("held", Sent (core, "track"));
			core.ForceDataCommunication = false;
			core.Track ("queued");
			// After forcing ends, the offline state holds data again.
			Assert.DoesNotContain ("queued", Sent (core, "track"));
			// Waiting first means the Eventually below depends on the network change and not on a
			// pass left over from Track.
			Thread.Sleep (300);
			platform.ChangeNetwork (FuzzyNetworkState.Online);
			Assert.True (Eventually (() => Arrived ("track").Contains ("queued")));
		}

		[Fact]
		public void DeviceInfoIsSentAfterStartAndOnRequest ()
		{
			var core = Start ();
			// Device info arrives without any request after start; the test allows up to 8
			// seconds.
			Assert.True (Eventually (() => service.Received ("deviceinfo").Length == 1, 8));
			Assert.Contains (Environment.MachineName, Arrived ("deviceinfo"));
			// The ping now carries X-Request-DeviceInfo, which posts SendDeviceInfo on the bus.
			// Arrived is cumulative, so 2 means one more post.
			service.ShouldReturnNewDeviceInfoRequest = true;
			Assert.Equal (2, Sent (core, "deviceinfo").Split ('\n').Length);
		}

		[Fact]
		public void DisabledCollectionDropsCalls ()
		{
			var core = Start ();
			core.DisableCollection = true;
			core.Track ("dropped");
			// With collection disabled, TrackTime hands out no handle.
			Assert.Null (core.TrackTime ("dropped"));
			core.DisableCollection = false;
			core.Track ("kept");
			var tracks = Sent (core, "track");
			Assert.DoesNotContain ("dropped", tracks);
			Assert.Contains ("kept", tracks);
		}

		[Fact]
		public void DisabledDataCommunicationHoldsDataUntilOff ()
		{
			var core = Start ();
			core.DisableDataCommunication = true;
			core.Track ("held");
			core.ForceDataCommunication = true;
			Assert.DoesNotContain ("held", Sent (core, "track"));
			Thread.Sleep (300); // passes queued earlier run while the data is held
			core.DisableDataCommunication = false;
			// Turning the switch off lets the held data go without any further call.
			Assert.True (Eventually (() => Arrived ("track").Contains ("held")));
		}

		[Fact]
		public void LaterSubmissionsCarryTheLinkedIdentity ()
		{
			var core = Start ();
			core.UserIdentity = "user-7";
			core.Track ("event");
			// Last picks the Track post from among any earlier track posts.
			Assert.Contains ("{\"identity\":\"user-7\"", Sent (core, "track?").Split ('\n').Last ());
		}

		[Fact]
		public void SavedJournalIsSentOnceByTheNextRun ()
		{
			var core = Start ();
			core.DisableDataCommunication = true;
			core.Track ("journaled");
			core.Save ().Wait ();
			Assert.Contains ("journaled", Files (".journal"));

			// Uses the same key, so this Core finds the journal left by the first one.
			var next = Start ();
			next.PurgePendingCrashReports ().Wait ();
			// The second call must not resend: the journal was deleted after the first, which
			// Single checks.
			next.PurgePendingCrashReports ().Wait ();
			Assert.Single (service.Received ("track"), post => post.Payload.Contains ("journaled"));
			Assert.Empty (Files (".journal"));
		}

		[Fact]
		public void FailedPostKeepsDataForTheNextPass ()
		{
			var core = Start ();
			// Each post now throws, so the blob stays queued.
			service.RefusePosts = true;
			core.Track ("retried");
			Assert.DoesNotContain ("retried", Sent (core, "track"));
			service.RefusePosts = false;
			Assert.Contains ("retried", Sent (core, "track"));
		}
	}
}
