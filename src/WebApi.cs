/*
 * Talks to the service. Each submission becomes an ApiBlob in a queue, carrying the linked identity,
 * and queues a communication pass: when the network availability lets data go, the pass pings the
 * host and, on "X-Pong", posts the queued blobs, keeping any whose post fails. Save moves the queue
 * into a journal file on disk; SendOldJournals puts journals left on disk back in the queue and sends
 * them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.InsightsCore.Json;

namespace Xamarin.InsightsCore
{
	/// <summary>
	/// Submissions can come from any thread and are guarded by the queue lock. Communication
	/// passes, saves and journal reloads that post all take passLock, so a Save never runs during a
	/// pass and cannot journal a blob that a pass is still posting.
	/// </summary>
	class WebApi
	{
		/// <summary>
		/// Stored in every ApiBlob; StorageTests show it turning into "&amp;apiRevision=2" in the
		/// blob's API path.
		/// </summary>
		const int ApiRevision = 2;
		/// <summary>
		/// Journal names combine this id, the ApiKey, a fresh GUID and ".journal", and
		/// SendOldJournals matches files by that same id and key.
		/// </summary>
		const string JournalId = "xamInsightsJournal";

		public readonly string ApiKey;
		/// <summary>
		/// Read at each Submit, so setting it affects only submissions made afterwards.
		/// </summary>
		public string LinkedIdentity;
		internal readonly NetworkAvailability networkAvailability;
		readonly IWebPoster poster;
		readonly string host;
		readonly List<ApiBlob> queue = new List<ApiBlob> ();
		readonly object passLock = new object ();

		public WebApi (string apiKey, IWebPoster poster, NetworkAvailability networkAvailability, string host)
		{
			ApiKey = apiKey;
			this.poster = poster;
			this.networkAvailability = networkAvailability;
			this.host = host;
		}

		/// <summary>
		/// Reads Device.PlatformServices when it is constructed, so the platform services must be
		/// set before this runs.
		/// </summary>
		public WebApi (string apiKey, string host) : this (apiKey, Device.PlatformServices.CreateWebPoster (), new NetworkAvailability (), host)
		{
		}

		void Submit (string endpoint, object data)
		{
			var payload = new { identity = LinkedIdentity, time = Utilities.GetMillisecondsSinceEpoch (), data };
			lock (queue) {
				// The payload is encoded now. Later changes to LinkedIdentity or to a table the
				// caller still holds do not alter a queued blob.
				queue.Add (new ApiBlob (endpoint, ApiRevision, JsonEncoder.Encode (payload)));
			}
			// Each submission starts its own pass. Passes take passLock, so they run one after
			// another.
			QueueCommunication ();
		}

		public void SubmitTrackInformation (string uid, IDictionary<string, string> table)
		{
			Submit ("track", new { uid, table });
		}

		public void SubmitIdentifyInformation (string uid, IDictionary<string, string> data)
		{
			Submit ("identify", new { uid, data });
		}

		public void SubmitException (Exception exception, ReportSeverity severity, string tag)
		{
			var processor = Device.PlatformServices.CreateExceptionProcessor ();
			var data = new Dictionary<string, string> ();
			// Extra data from the processor comes first, then exception.Data, so a key present in
			// both keeps the exception's value. Null values stay null, and a value of 2 is sent as
			// "2".
			foreach (var source in new [] { processor.GatherExtraDataForException (exception), exception.Data }) {
				if (source == null) {
					continue;
				}
				foreach (DictionaryEntry entry in source) {
					data [entry.Key.ToString ()] = entry.Value == null ? null : entry.Value.ToString ();
				}
			}
			Submit ("exception", new {
				type = exception.GetType ().FullName,
				message = exception.Message,
				stackTrace = processor.GetStackTrace (exception),
				data,
				logs = processor.GatherLogs (),
				severity = severity.ToString (),
				tag
			});
		}

		public void SubmitExceptionAndSave (Exception exception, ReportSeverity severity, string tag)
		{
			SubmitException (exception, severity, tag);
			// The pass queued by SubmitException may post the report first; otherwise Save moves
			// it into a journal. Either way, this call returns only after the save.
			Save ().Wait ();
		}

		public void SubmitCrashBlob (byte[] blob, string type)
		{
			Submit ("crashblob", new { type, blob });
		}

		public void SubmitDeviceInfo (DeviceInfo deviceInfo)
		{
			Submit ("deviceinfo", deviceInfo);
		}

		public void QueueCommunication ()
		{
			Task.Run (() => AttemptCommunication ());
		}

		public void AttemptCommunication ()
		{
			lock (passLock) {
				// Returning here leaves the queue untouched until a later pass runs.
				if (!networkAvailability.CanCommunicate ()) {
					return;
				}
				try {
					var answer = poster.TestPing (host);
					// The device info request is honored even when the ping has no "X-Pong".
					if (answer.ContainsKey ("X-Request-DeviceInfo")) {
						MessageBus.Post (MessageBusEvent.SendDeviceInfo);
					}
					if (!answer.ContainsKey ("X-Pong")) {
						return;
					}
					ApiBlob[] blobs;
					lock (queue) {
						// Works on a snapshot. Blobs submitted during posting stay queued, and
						// their own passes run once this one releases passLock.
						blobs = queue.ToArray ();
					}
					foreach (var blob in blobs) {
						// A throwing post ends the loop. With three blobs and a failure on the
						// second, the first is removed and the second and third stay queued.
						poster.WebPostBlob (host, ApiKey, blob);
						lock (queue) {
							queue.Remove (blob);
						}
					}
				} catch (Exception e) {
					// What was not posted stays queued for the next pass.
					Device.PlatformServices.LogDebug ("Communication failed: " + e.Message);
				}
			}
		}

		public Task Save ()
		{
			return Task.Run (() => {
				lock (passLock) {
					ApiBlob[] blobs;
					lock (queue) {
						blobs = queue.ToArray ();
						// Copied and cleared under one lock, so each blob goes either into the
						// journal or stays queued for a submission made later.
						queue.Clear ();
					}
					// An empty queue writes no file.
					if (blobs.Length > 0) {
						// A fresh GUID keeps one save from overwriting the journal of another.
						var id = Core.GetResourceId (JournalId, ApiKey, "-" + Guid.NewGuid ().ToString ("N") + ".journal");
						IOWriter.WriteDiskImage (id, JsonEncoder.Encode (blobs));
					}
				}
			});
		}

		public Task SendOldJournals ()
		{
			return Task.Run (() => {
				var prefix = Core.GetResourceId (JournalId, ApiKey, "-");
				foreach (var file in Device.PlatformServices.GetDirectoryListing ()) {
					if (file.StartsWith (prefix) && file.EndsWith (".journal")) {
						// A read or decode failure faults the returned task. That file and any
						// later ones stay on disk, and no pass runs.
						var blobs = JsonEncoder.Decode<ApiBlob[]> (IOWriter.ReadDiskImage (file));
						lock (queue) {
							queue.AddRange (blobs);
						}
						// The file is deleted once its blobs are queued but before they are
						// posted, so after a failed post they survive only in memory until the
						// next Save.
						Device.PlatformServices.DeleteFile (file);
					}
				}
				// Runs inside this task, so waiting on the returned task also waits for one pass.
				AttemptCommunication ();
			});
		}
	}

	enum FuzzyNetworkState
	{
		Unknown,
		Offline,
		Online
	}

	class NetworkAvailability
	{
		public bool IsActive = true;
		public bool ForceCommunication;
		public FuzzyNetworkState NetworkState;

		// Forcing lets data go whatever the network state says, but not while communication is off.
		public virtual bool CanCommunicate ()
		{
			// Unknown counts as online; only Offline holds data back, and IsActive set to false
			// blocks even forced communication.
			return IsActive && (ForceCommunication || NetworkState != FuzzyNetworkState.Offline);
		}
	}

	class DebugNetworkAvailability : NetworkAvailability
	{
		public bool disableCommunication;

		public override bool CanCommunicate ()
		{
			return !disableCommunication && base.CanCommunicate ();
		}
	}

	enum WebPosterCompression
	{
		None
	}

	delegate void WebPostBlobWithCallbackCallback (string response);

	interface IWebPoster
	{
		void WebPostBlob (string host, string apikey, ApiBlob blob);
		void WebPostString (string endpoint, string json, WebPosterCompression compressionType = WebPosterCompression.None);
		IDictionary<string, string> TestPing (string host);
		void WebPostStringWithCallback (string endpoint, string message, WebPostBlobWithCallbackCallback callback);
	}
}
