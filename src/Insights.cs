/*
 * What the platform library sees of the client beside Core: the debug key and the pending-crash
 * callback; and the values that Core hands to WebApi: severities, identities, device info and the
 * handle that times a track event with the platform's stopwatch.
 */
using System;
using System.Collections.Generic;
using Xamarin.InsightsCore.Json;

namespace Xamarin.InsightsCore
{
	static class Insights
	{
		public const string DebugModeKey = "debug";

		// Told whether the crash found on this start happened at startup.
		public static event EventHandler<bool> HasPendingCrashReport;

		internal static void InvokeHasPendingCrashReport (bool startup)
		{
			var handler = HasPendingCrashReport;
			if (handler != null) {
				handler (null, startup);
			}
		}
	}

	enum ReportSeverity
	{
		Warning,
		Error
	}

	class Identity
	{
		public readonly string Uid;
		public readonly SortedDictionary<string, string> Data;

		public Identity (string uid, IDictionary<string, string> data)
		{
			Uid = uid;
			Data = data == null ? null : new SortedDictionary<string, string> (data);
		}

		public string GetRepresentation ()
		{
			return JsonEncoder.Encode (this);
		}
	}

	class DeviceInfo
	{
		public readonly string Identity;
		public readonly DeviceInfoData Data;

		public DeviceInfo (string identity, DeviceInfoData data)
		{
			Identity = identity;
			Data = data;
		}
	}

	interface ITrackHandle
	{
		void Start ();
		void Stop ();
	}

	class TrackHandleEventArgs : EventArgs
	{
		public string Uid { get; set; }
		public IDictionary<string, string> Table { get; set; }
	}

	class TrackHandle : ITrackHandle
	{
		readonly string uid;
		readonly IDictionary<string, string> table;
		readonly EventHandler<TrackHandleEventArgs> callback;
		readonly IStopwatch stopwatch = Device.PlatformServices.CreateStopwatch ();

		public TrackHandle (string uid, IDictionary<string, string> table, EventHandler<TrackHandleEventArgs> callback)
		{
			this.uid = uid;
			this.table = table;
			this.callback = callback;
		}

		public void Start ()
		{
			stopwatch.Restart ();
		}

		public void Stop ()
		{
			stopwatch.Stop ();
			var timed = table == null ? new Dictionary<string, string> () : new Dictionary<string, string> (table);
			timed ["Duration"] = stopwatch.ElapsedMilliseconds.ToString ();
			callback (this, new TrackHandleEventArgs { Uid = uid, Table = timed });
		}
	}
}
