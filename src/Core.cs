/*
 * Coordinates the client: Initialize picks a WebApi for the key, hooks platform crash, lifecycle
 * and network events, loads disk caches and checks for crash notes left by an earlier run. Public
 * calls pass through DoChecks, which throws before initialization and silently drops work when
 * collection is off or the client is silently disabled, and then forward to WebApi, routing
 * failures to the internal-exception event. Identity and device info go through CachedString so
 * unchanged data is not resent. An unhandled crash writes a note file first, so the next start can
 * report it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.InsightsCore.Json;

namespace Xamarin.InsightsCore
{
	class Core
	{
		internal WebApi WebApi;

		/// <summary>
		/// Set at construction and used to class a crash within five seconds as a startup crash.
		/// </summary>
		private long startupTime;
		private bool disableCollection;
		private bool disableDataCommunication;
		private bool silentDisable;
		private bool clientDebugMode;

		CachedString cachedIdentity, cachedDeviceInfo;

		// setup this way so we can have an async identify
		private volatile string userIdentity = "";

		public Core ()
		{
			startupTime = Utilities.GetMillisecondsSinceEpoch ();
			DisableExceptionCatching = false;
			disableDataCommunication = false;
			silentDisable = false;
			disableCollection = false;
		}

		public bool ForceDataCommunication {
			get {
				return WebApi.networkAvailability.ForceCommunication;
			}
			set {
				WebApi.networkAvailability.ForceCommunication = value;
			}
		}

		private bool ClientDebugMode {
			get {
				return clientDebugMode;
			}

			// Turning debug mode on also sets every disable flag, so DoChecks drops all calls;
			// turning it off leaves those flags set.
			set {
				if (value) {
					silentDisable = true;
					disableCollection = true;
					disableDataCommunication = true;
					DisableExceptionCatching = true;
				}
				clientDebugMode = value;
			}
		}

		public bool DisableCollection {
			get { return disableCollection; }
			set {
				if (!value) {
					// Communication is queued before the flag is cleared, so pending data is
					// flushed once collection resumes.
					WebApi.QueueCommunication ();
				}
				disableCollection = value;
			}
		}

		public bool DisableDataCommunication {
			get { return disableDataCommunication; }
			set {
				// Network availability mirrors the flag, and a communication pass is queued either
				// way so the new state takes effect at once.
				WebApi.networkAvailability.IsActive = !value;
				disableDataCommunication = value;
				WebApi.QueueCommunication ();
			}
		}

		public bool DisableExceptionCatching { get; set; }

		public string UserIdentity {
			get {
				return userIdentity;
			}

			set {
				userIdentity = value;
				WebApi.LinkedIdentity = userIdentity;
			}
		}

		internal CachedString CachedDeviceInfo {
			get {
				return cachedDeviceInfo;
			}
		}

		// returns if the call should return immediatly
		// because the service is disabled
		bool DoChecks ()
		{
			if (WebApi == null) {
				throw new InsightsIsNotInitialized ();
			}
			// True means the caller must return without doing work.
			return silentDisable || DisableCollection;
		}

		void HandleInternalException (object source, PortableUnhandledExceptionEventArgs arguments)
		{
			Exception exception = arguments.Exception;
			if (DoChecks ()) {
				return;
			}

			// The event arguments can silently disable the client, which makes every later
			// DoChecks call return true.
			silentDisable = arguments.DisableInsights;

			Device.PlatformServices.LogDebug ("Internal Exception Detected: " + exception);

			WebApi.SubmitExceptionAndSave (exception, ReportSeverity.Error, "X-Unhandled-Exception");
		}

		public void Initialize (string apiKey)
		{
			if (string.IsNullOrWhiteSpace (apiKey)) {
				throw new InvalidInitialization ("ApiKey is empty");
			}

			// The debug key gets a WebApi with a debug network availability whose communication is
			// disabled.
			if (apiKey == Insights.DebugModeKey) {
				Initialize (new WebApi (apiKey, Device.PlatformServices.CreateWebPoster (), new DebugNetworkAvailability {disableCommunication = true}, "https://xaapi.vendor.example/api"));
			} else {
				Initialize (new WebApi (apiKey, "https://xaapi.vendor.example/api"));
			}
		}

		internal static string GetResourceId (string baseId, string apiKey, string suffix = ".hash")
		{
			// For example, ("xamInsightsIdentity", "abc") gives "xamInsightsIdentity-abc.hash".
			return string.Format ("{0}-{1}{2}", baseId, apiKey, suffix);
		}

		public void Initialize (WebApi webApi)
		{
			// don't re-initialize anything here
			if (WebApi != null) {
				// A second Initialize keeps the first WebApi and its settings.
				return;
			}

			WebApi = webApi;
			ClientDebugMode = WebApi.ApiKey == Insights.DebugModeKey;
			if (ClientDebugMode) {
				// Debug mode stops here, leaving no handlers and no caches; the disable flags keep
				// later calls from reaching the null caches.
				return;
			}

			// Handlers are attached before the "Started" event is tracked, so failures from that
			// point on are captured.
			SetupUnhandledExceptionHandlers ();

			SetupPlatformServices ();

			// Caches must exist before Track and Identify use them; they are keyed by the API key,
			// so each key has its own files.
			cachedIdentity = new CachedString (GetResourceId ("xamInsightsIdentity", WebApi.ApiKey));
			cachedDeviceInfo = new CachedString (GetResourceId ("xamInsightsDeviceInfo", WebApi.ApiKey));

			Track ("X-App-State", "status", "Started");

			MessageBus.AddListener (MessageBusEvent.SendDeviceInfo, (name, data) => DeviceInfoCheck (true));

			// The first device info check waits five seconds after startup; a SendDeviceInfo
			// message forces a resend even when the data is unchanged.
			Utilities.Delay (5000).ContinueWith (_ => DeviceInfoCheck ());

			CheckForPendingCrashReports ();
		}

		void CheckForPendingCrashReports ()
		{
			var crashReport = false;
			var crashReportStartup = false;
			var pendingNote = GetResourceId ("xamPendingCrashReport", WebApi.ApiKey, ".note");
			var pendingStartupNote = GetResourceId ("xamPendingStartupCrashReport", WebApi.ApiKey, ".note");

			foreach (var file in Device.PlatformServices.GetDirectoryListing ()) {
				if (file.EndsWith (pendingNote)) {
					crashReport = true;
				}
				if (file.EndsWith (pendingStartupNote)) {
					// The startup note decides the flag passed to the pending-crash callback.
					crashReportStartup = true;
				}
			}

			if (crashReport || crashReportStartup) {
				Insights.InvokeHasPendingCrashReport (crashReportStartup);
			}

			if (crashReport) {
				// Notes are deleted once reported, so each crash is announced on one start only.
				Device.PlatformServices.DeleteFile (pendingNote);
			}
			if (crashReportStartup) {
				Device.PlatformServices.DeleteFile (pendingStartupNote);
			}
		}

		void SetupUnhandledExceptionHandlers ()
		{
			Device.PlatformServices.InternalException += HandleInternalException;

			Device.PlatformServices.UnhandledException += PlatformServicesOnUnhandledException;
			TaskScheduler.UnobservedTaskException += TaskSchedulerOnUnobservedTaskException;
		}

		void SetupPlatformServices ()
		{
			Device.PlatformServices.BackgroundStateChange += (sender, change) => OnBackgroundStateChange (change.IsBackgrounded);
			Device.PlatformServices.Terminating += (source, args) => OnTerminating ();

			Device.PlatformServices.NewCrashBlob += OnNewCrashBlob;

			Device.PlatformServices.NetworkChanged += OnNetworkChanged;

			// Ready is called after every event is wired, so no early event is missed.
			Device.PlatformServices.Ready ();
		}

		void OnNetworkChanged (object sender, FuzzyNetworkChangeEventArgs fuzzyNetworkChangeEventArgs)
		{
			WebApi.networkAvailability.NetworkState = fuzzyNetworkChangeEventArgs.State;
			WebApi.QueueCommunication ();
		}

		void OnNewCrashBlob (object source, PortableCrashBlobEventArgs args)
		{
			if (DoChecks ()) {
				return;
			}

			try {
				WebApi.SubmitCrashBlob (args.Blob, args.BlobType);
			} catch (Exception e) {
				Device.PlatformServices.EmitInternalException (e);
			}
		}

		bool CacheIdentify (string uid, IDictionary<string, string> data)
		{
			var id = new Identity (uid, data);
			return cachedIdentity.Update (id.GetRepresentation());
		}

		public void Identify (string uid, string key, string value)
		{
			Identify (uid, new Dictionary<string, string> { { key, value } });
		}

		public void Identify (string uid, IDictionary<string, string> data)
		{
			if (DoChecks ()) {
				return;
			}

			UserIdentity = uid;

			try {
				// The guest id is always sent; any other identity is sent only when its
				// representation differs from the cached hash.
				if (uid == "X-Xamarin-Identify-Guest" || CacheIdentify (uid, data)) {
					WebApi.SubmitIdentifyInformation (uid, data);
				}
			} catch (Exception e) {
				Device.PlatformServices.EmitInternalException (e);
			}
		}

		void Track (string uid, string key, string value)
		{
			Track (uid, new Dictionary<string, string> { { key, value } });
		}

		public void Track (string uid, IDictionary<string, string> table = null)
		{
			if (DoChecks ()) {
				return;
			}

			try {
				WebApi.SubmitTrackInformation (uid, table);
			} catch (Exception e) {
				Device.PlatformServices.EmitInternalException (e);
			}
		}

		public ITrackHandle TrackTime (string uid, IDictionary<string, string> table = null)
		{
			if (DoChecks ()) {
				// When the client is disabled the caller gets null instead of a handle.
				return null;
			}

			// The handle calls back with its uid and table, which are submitted as an ordinary
			// track event.
			return new TrackHandle (uid, table, (source, args) => {
				try {
					WebApi.SubmitTrackInformation (args.Uid, args.Table);
				} catch (Exception e) {
					Device.PlatformServices.EmitInternalException (e);
				}
			});
		}

		public Task PurgePendingCrashReports ()
		{
			return WebApi.SendOldJournals ();
		}

		public Task PurgeAllPendingData ()
		{
			return new TaskFactory ().StartNew (() => WebApi.AttemptCommunication ());
		}

		public void Report (Exception exception = null, ReportSeverity warningLevel = ReportSeverity.Warning)
		{
			if (DoChecks ()) {
				return;
			}

			if (exception == null) {
				return;
			}

			try {
				WebApi.SubmitException (exception, warningLevel, "X-Handled-Exception");
			} catch (Exception e) {
				Device.PlatformServices.EmitInternalException (e);
			}
		}

		public void Report (Exception exception, IDictionary extraData, ReportSeverity warningLevel = ReportSeverity.Warning)
		{
			if (DoChecks ()) {
				return;
			}

			if (exception == null) {
				return;
			}

			if (extraData != null) {
				foreach (DictionaryEntry entry in extraData) {
					// Entries are copied into exception.Data, replacing values already stored
					// under the same keys.
					exception.Data [entry.Key] = entry.Value;
				}
			}

			try {
				Report (exception, warningLevel);
			} catch (Exception e) {
				Device.PlatformServices.EmitInternalException (e);
			}
		}

		public void Report (Exception exception, string key, string value, ReportSeverity warningLevel = ReportSeverity.Warning) 
		{
			if (DoChecks ()) {
				return;
			}

			if (exception == null) {
				return;
			}

			try {
				exception.Data [key] = value;
				Report (exception, warningLevel);
			} catch (Exception e) {
				Device.PlatformServices.EmitInternalException (e);
			}
		}

		public void ReportCrashBlob (byte[] blob, string type)
		{
			if (DoChecks ()) {
				return;
			}

			try {
				WebApi.SubmitCrashBlob (blob, type);
			} catch (Exception e) {
				Device.PlatformServices.EmitInternalException (e);
			}
		}

		void OnBackgroundStateChange (bool backgroundState)
		{
			Device.PlatformServices.LogDebug ("Background state change event");
			try {
				var status = backgroundState ? "Background" : "Resumed";
				Track ("X-App-State", "status", status);
			} catch (Exception e) {
				Device.PlatformServices.EmitInternalException (e);
			}
		}

		void OnTerminating ()
		{
			if (DoChecks ()) {
				return;
			}

			try {
				Track ("X-App-State", "status", "Terminated");
				// Waits for the save, so queued data is on disk before the process ends.
				WebApi.Save ().Wait ();
			} catch (Exception e) {
				Device.PlatformServices.EmitInternalException (e);
			}
		}

		internal bool DeviceInfoChanged (DeviceInfoData deviceInfoData)
		{
			// Device info cache
			var res = IOWriter.ReadDiskImage (GetResourceId ("xamInsightsDeviceInfo", WebApi.ApiKey));

			return String.Compare (res, deviceInfoData.GetRepresentation (), StringComparison.Ordinal) != 0;
		}

		void DeviceInfoCheck (bool forceUpdate = false)
		{
			if (DoChecks ()) {
				return;
			}

			var task = Device.PlatformServices.GetDeviceInfoData ();
			// Blocks the calling thread until the platform returns device data.
			task.Wait ();

			var data = task.Result;

			// Update returns false for unchanged data, so a submit happens only on a change or
			// when forced.
			if (cachedDeviceInfo.Update (data.GetRepresentation()) || forceUpdate) {
				WebApi.SubmitDeviceInfo (new DeviceInfo (UserIdentity, data));
			}
		}

		internal Task Save ()
		{
			return WebApi.Save ();
		}

		internal void OnUnhandledException (Exception exception)
		{
			if (DoChecks ()) {
				return;
			}

			if (DisableExceptionCatching) {
				return;
			}
			Device.PlatformServices.LogDebug (exception.ToString ());

			var delta = Utilities.GetMillisecondsSinceEpoch () - startupTime;
			// For example, a crash 3200 ms after construction gives delta 3200, below 5000, so the
			// startup note is written.
			var startup = delta < 5000;
			var noteBaseId = startup ? "xamPendingStartupCrashReport" : "xamPendingCrashReport";
			// The empty note is written before any network work, so a crash that kills the process
			// mid-send is still seen on the next start.
			IOWriter.WriteDiskImage (GetResourceId (noteBaseId, WebApi.ApiKey, ".note"), "");

			try {
				Track ("X-App-State", "status", "Crashed");
				WebApi.SubmitExceptionAndSave (exception, ReportSeverity.Error, "X-Unhandled-Exception");
			} catch (Exception) {
				Device.PlatformServices.LogDebug ("Could not send exception, just saving.. ");
				// If submitting fails, the pending data is still saved to disk.
				WebApi.Save ().Wait ();
			}
		}

		void PlatformServicesOnUnhandledException (object sender, PortableUnhandledExceptionEventArgs portableUnhandledExceptionEventArgs)
		{
			if (DoChecks ()) {
				return;
			}
			// The handler unsubscribes itself, so a second exception during crash handling is not
			// reported again.
			Device.PlatformServices.UnhandledException -= PlatformServicesOnUnhandledException;
			OnUnhandledException (portableUnhandledExceptionEventArgs.Exception);
		}

		void TaskSchedulerOnUnobservedTaskException (object sender, UnobservedTaskExceptionEventArgs unobservedTaskExceptionEventArgs)
		{
			if (DoChecks ()) {
				return;
			}
			TaskScheduler.UnobservedTaskException -= TaskSchedulerOnUnobservedTaskException;
			OnUnhandledException (unobservedTaskExceptionEventArgs.Exception);
		}
	}
}
