/*
 * Keeps a string in memory and mirrors it to a disk file named by its id, so unchanged data can be
 * detected across restarts. By default only a hash of the value goes to disk, and Update rejects
 * data whose hash matches; with DoNotHash the value itself is stored and every update is accepted.
 * Writes are either immediate or coalesced through a one-second delayed flush that raises
 * FlushedToDisk afterwards.
 */
using System;
using System.IO;

namespace Xamarin.InsightsCore
{
	class CachedString
	{
		string hash;
		string cache;
		readonly string id;
		/// <summary>
		/// Set while a delayed flush is pending, so that repeated updates within the delay window
		/// share one disk write.
		/// </summary>
		volatile bool flushQueued;
		/// <summary>
		/// Decides what the disk file holds: the raw value when true, its hash when false.
		/// </summary>
		public readonly bool DoNotHash;

		public delegate void SavedEventHandler (object sender);

		public event SavedEventHandler FlushedToDisk;

		public CachedString (string id, bool doNotHash = false)
		{
			cache = "";

			DoNotHash = doNotHash;

			try {
				if (DoNotHash) {
					// In raw mode the file content becomes the cached value; in hash mode it is
					// the last hash, and cache stays empty until the first Update.
					cache = IOWriter.ReadDiskImage (id);
				} else {
					hash = IOWriter.ReadDiskImage (id);
				}
			} catch (FileNotFoundException) {
				hash = "";
				cache = "";
			} catch (IOException) {
				hash = "";
				cache = "";
				// A file that exists but cannot be read is deleted, so the next flush starts it
				// fresh.
				Device.PlatformServices.DeleteFile (id);
			}

			flushQueued = false;
			this.id = id;
		}

		public override string ToString ()
		{
			return cache;
		}

		public bool Update (string data, bool sync = false)
		{
			// if I don't need to hash, it means I don't mind if I was to possibly end up
			// writing an unchanged state, so I can bypass hashing.
			if (!DoNotHash) {
				string stringHash = ComputeHash (data);
				if (string.Compare (stringHash, hash, StringComparison.Ordinal) == 0) {
					// Same hash as the last accepted value: nothing is stored or written, and the
					// caller is told the data did not change.
					return false;
				}
				hash = stringHash;
			}

			cache = data;

			if (sync) {
				// A synchronous write raises no FlushedToDisk event; only the delayed path does.
				FlushToDisk (false);
			} else {
				QueueFlush ();
			}

			return true;
		}

		void QueueFlush ()
		{
			if (flushQueued) {
				return;
			}

			flushQueued = true;

			Utilities.Delay (1000).ContinueWith (_ => {
				// The flag is cleared before the write, so updates made during or after it, even
				// when it fails, schedule a flush of their own; the write uses whatever cache or
				// hash is current at that moment.
				flushQueued = false;
				FlushToDisk (true);
			});
		}

		void FlushToDisk (bool fireEvent)
		{
			// if I don't need to hash this string, it contains the string itself
			// this is identified by the naming of the internal variables.
			IOWriter.WriteDiskImage (id, DoNotHash ? cache : hash);

			if (fireEvent && FlushedToDisk != null) {
				FlushedToDisk (this);
			}
		}

		static string ComputeHash (string data)
		{
			return Device.PlatformServices.GenerateHash (data);
		}
	}

}
