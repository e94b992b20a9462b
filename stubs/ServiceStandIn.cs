/*
 * Stand-in for the remote service (no server here). It answers pings through DebugModeWebPoster's
 * switches, with "X-Pong" from the start and "X-Request-DeviceInfo" when asked to, and keeps every
 * blob and string posted to it, with host, endpoint and payload, so a caller can read what arrived.
 * While RefusePosts is set it fails each post, as an unreachable service would.
 */
using System.IO;
using Xamarin.InsightsCore;

namespace Stubs
{
	record Post (string Host, string Endpoint, string Payload);

	class ServiceStandIn : DebugModeWebPoster, IWebPoster
	{
		readonly List<Post> posts = new List<Post> ();
		public bool RefusePosts;

		public ServiceStandIn ()
		{
			ShouldReturnPingTrue = true;
		}

		public new void WebPostBlob (string host, string apikey, ApiBlob blob) => Record (host, blob.GetApiPath (apikey), blob.DataString);

		public new void WebPostString (string endpoint, string json, WebPosterCompression compressionType = WebPosterCompression.None) => Record (null, endpoint, json);

		void Record (string host, string endpoint, string payload)
		{
			if (RefusePosts) {
				throw new IOException ("service unreachable");
			}
			lock (posts) {
				posts.Add (new Post (host, endpoint, payload));
			}
		}

		// The posts whose endpoint starts with the given text, in the order they arrived.
		public Post[] Received (string endpoint = "")
		{
			lock (posts) {
				return posts.Where (post => post.Endpoint.StartsWith (endpoint)).ToArray ();
			}
		}
	}
}
