/*
 * Tests of the disk cache that keeps unchanged data from being resent, and of the queued blob that
 * goes to the service and into journals.
 */
using Xamarin.InsightsCore;
using Xamarin.InsightsCore.Json;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Covers CachedString, whose hashed form stores no plain value and whose unhashed form keeps
	/// one, and ApiBlob's path, equality and JSON.
	/// </summary>
	public class StorageTests : ClientTest
	{
		[Fact]
		public void HashedCacheRejectsUnchangedDataAcrossRestarts ()
		{
			Assert.True (new CachedString ("id").Update ("value", true));
			// The hashed cache does not write the plain value to its file.
			Assert.DoesNotContain ("value", platform.ReadFile ("id"));
			var restarted = new CachedString ("id");
			// A new instance with the same id compares against the stored file, so the same value
			// counts as unchanged.
			Assert.False (restarted.Update ("value"));
			Assert.True (restarted.Update ("changed"));
		}

		[Fact]
		public void UnhashedCacheKeepsItsValueAcrossRestarts ()
		{
			var cache = new CachedString ("raw", true);
			Assert.True (cache.Update ("value", true));
			// The unhashed cache reports true for a repeated value as well.
			Assert.True (cache.Update ("value", true));
			Assert.Equal ("value", new CachedString ("raw", true).ToString ());
		}

		[Fact]
		public void DelayedFlushWritesOnceAndRaisesFlushedToDisk ()
		{
			var cache = new CachedString ("late", true);
			var flushed = new ManualResetEventSlim ();
			cache.FlushedToDisk += sender => flushed.Set ();
			cache.Update ("first");
			cache.Update ("second");
			// Nothing is written at update time; one delayed write later stores only the last
			// value.
			Assert.DoesNotContain ("late", platform.GetDirectoryListing ());
			Assert.True (flushed.Wait (5000));
			Assert.Equal ("second", platform.ReadFile ("late"));
		}

		[Fact]
		public void DelayedFlushStillWritesAfterAFailedWrite ()
		{
			var cache = new CachedString ("late", true);
			// A directory at the file's path makes the first write fail until the directory is
			// removed.
			var blocker = Directory.CreateDirectory (Path.Combine (folder, "late"));
			var flushed = new ManualResetEventSlim ();
			cache.FlushedToDisk += sender => flushed.Set ();
			cache.Update ("first");
			// Gives the delayed write of "first" time to run while the directory is still there.
			Thread.Sleep (2000);
			blocker.Delete ();
			cache.Update ("second");
			Assert.True (flushed.Wait (5000));
			Assert.Equal ("second", platform.ReadFile ("late"));
			// The failed write left a faulted task; it is reported now, not as a crash in a later test.
			GC.Collect ();
			GC.WaitForPendingFinalizers ();
		}

		[Fact]
		public void UnreadableCacheFileIsDeleted ()
		{
			// A file the test expects CachedString to find unreadable, accept an update over and
			// delete.
			File.WriteAllBytes (Path.Combine (folder, "broken"), new byte [] { 0xC3, 0x28 });
			Assert.True (new CachedString ("broken").Update ("value"));
			Assert.DoesNotContain ("broken", platform.GetDirectoryListing ());
		}

		[Fact]
		public void ApiBlobPathEqualityAndJson ()
		{
			var blob = new ApiBlob ("track", 2, "{}");
			Assert.Equal ("track?apikey=k&apiRevision=2", blob.GetApiPath ("k"));
			Assert.Equal (new ApiBlob ("track", 2, "{}"), blob);
			Assert.NotEqual (new ApiBlob ("track", 3, "{}"), blob);
			// Both pairs join to "track21", so equality must compare endpoint and revision apart.
			Assert.NotEqual (new ApiBlob ("track2", 1, "{}"), new ApiBlob ("track", 21, "{}"));
			Assert.False (blob.Equals (null));
			var json = JsonEncoder.Encode (blob);
			// Members are written with camel-case names, in this order.
			Assert.Equal ("{\"apiRevision\":2,\"dataString\":\"{}\",\"endpoint\":\"track\"}", json);
			Assert.Equal (blob, JsonEncoder.Decode<ApiBlob> (json));
		}
	}
}
