/*
 * The device platform layer as the client sees it: Device holds the current IPlatformServices (the
 * project's own DebugPlatformServices until a platform library sets another), which gives files,
 * hashes, device info, a web poster, a stopwatch and an exception processor, and raises the device's
 * crash, lifecycle and network events. IOWriter keeps disk images in the platform's folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xamarin.InsightsCore.Json;

namespace Xamarin.InsightsCore
{
	static class Device
	{
		static IPlatformServices platformServices = new DebugPlatformServices ();

		public static IPlatformServices PlatformServices {
			get { return platformServices; }
			set { platformServices = value; }
		}
	}

	interface IPlatformServices
	{
		event EventHandler<PortableUnhandledExceptionEventArgs> InternalException;
		event EventHandler<PortableUnhandledExceptionEventArgs> UnhandledException;
		event EventHandler<BackgroundStateChangeEventArgs> BackgroundStateChange;
		event EventHandler Terminating;
		event EventHandler<PortableCrashBlobEventArgs> NewCrashBlob;
		event EventHandler<FuzzyNetworkChangeEventArgs> NetworkChanged;

		IWebPoster CreateWebPoster ();
		IStopwatch CreateStopwatch ();
		IExceptionProcessor CreateExceptionProcessor ();
		IEnumerable<string> GetDirectoryListing ();
		string ReadFile (string id);
		void WriteFile (string id, string text);
		void DeleteFile (string id);
		void LogDebug (string text);
		void Ready ();
		void EmitInternalException (Exception exception);
		Task<DeviceInfoData> GetDeviceInfoData ();
		string GenerateHash (string text);
	}

	interface IStopwatch
	{
		void Start ();
		void Stop ();
		void Restart ();
		long ElapsedMilliseconds { get; }
	}

	interface IExceptionProcessor
	{
		string GetStackTrace (Exception exception);
		IDictionary GatherExtraDataForException (Exception exception);
		IEnumerable<Log> GatherLogs ();
	}

	class Log
	{
		public long Time;
		public string Message;
	}

	class PortableUnhandledExceptionEventArgs : EventArgs
	{
		public Exception Exception { get; set; }
		public bool DisableInsights { get; set; }
	}

	class BackgroundStateChangeEventArgs : EventArgs
	{
		public bool IsBackgrounded { get; set; }
	}

	class PortableCrashBlobEventArgs : EventArgs
	{
		public byte[] Blob { get; set; }
		public string BlobType { get; set; }
	}

	class FuzzyNetworkChangeEventArgs : EventArgs
	{
		public FuzzyNetworkState State { get; set; }
	}

	class DeviceInfoData
	{
		public string OsVersion;
		public string Model;
		public string Locale;
		public int ProcessorCount;

		public string GetRepresentation ()
		{
			return JsonEncoder.Encode (this);
		}
	}

	static class IOWriter
	{
		public static string ReadDiskImage (string id)
		{
			try {
				return Device.PlatformServices.ReadFile (id);
			} catch (Exception e) when (!(e is IOException)) {
				// A file that cannot be decoded or opened counts as unreadable.
				throw new IOException ("Unreadable disk image " + id, e);
			}
		}

		public static void WriteDiskImage (string id, string text)
		{
			Device.PlatformServices.WriteFile (id, text);
		}
	}

	static class Utilities
	{
		public static long GetMillisecondsSinceEpoch ()
		{
			return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds ();
		}

		public static Task Delay (int milliseconds)
		{
			return Task.Delay (milliseconds);
		}
	}
}
