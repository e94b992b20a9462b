/*
 * Holds one queued request for the service: the endpoint, API revision and payload text, with the
 * three fields serialized under camel-case names. Identity is the three fields together, and it
 * can build the request path from an API key.
 */
using System;
using Xamarin.InsightsCore.Json;
using Xamarin.InsightsCore.Xamarin.InsightsCore.Attributes;

namespace Xamarin.InsightsCore
{
	internal class ApiBlob
	{
		[EncodeAsCamelCase]
		public readonly int ApiRevision;

		[EncodeAsCamelCase]
		public readonly string DataString;

		[EncodeAsCamelCase]
		public readonly string Endpoint;

		public ApiBlob (string endpoint, int apiRevision, string dataString)
		{
			DataString = dataString;
			ApiRevision = apiRevision;
			Endpoint = endpoint;
		}

		public override int GetHashCode ()
		{
			return (Endpoint + ApiRevision + DataString).GetHashCode ();
		}

		public override bool Equals (object obj)
		{
			// Two blobs count as equal when their Endpoint, ApiRevision and DataString match.
			var other = obj as ApiBlob;
			return other != null && Endpoint == other.Endpoint && ApiRevision == other.ApiRevision && DataString == other.DataString;
		}

		public override string ToString ()
		{
			return String.Format ("{0}({1}): {2}", Endpoint, ApiRevision, DataString);
		}

		public string GetApiPath (string apiKey)
		{
			// For example, endpoint "track", revision 2 and key k give
			// "track?apikey=k&apiRevision=2".
			return String.Format ("{0}?apikey={1}&apiRevision={2}", Endpoint, apiKey, ApiRevision);
		}
	}
}
