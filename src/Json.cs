/*
 * The JSON encoder for payloads and journals, on System.Text.Json: it writes public fields and
 * properties, gives members marked [EncodeAsCamelCase] camel-case names, and reads them back.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Xamarin.InsightsCore.Xamarin.InsightsCore.Attributes;

namespace Xamarin.InsightsCore.Json
{
	static class JsonEncoder
	{
		static readonly JsonSerializerOptions options = new JsonSerializerOptions {
			IncludeFields = true,
			TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { NameMarkedMembers } }
		};

		static void NameMarkedMembers (JsonTypeInfo info)
		{
			foreach (var property in info.Properties) {
				if (property.AttributeProvider != null && property.AttributeProvider.IsDefined (typeof (EncodeAsCamelCaseAttribute), false)) {
					property.Name = JsonNamingPolicy.CamelCase.ConvertName (property.Name);
				}
			}
		}

		public static string Encode (object value)
		{
			return JsonSerializer.Serialize (value, options);
		}

		public static T Decode<T> (string text)
		{
			return JsonSerializer.Deserialize<T> (text, options);
		}
	}
}

namespace Xamarin.InsightsCore.Xamarin.InsightsCore.Attributes
{
	[AttributeUsage (AttributeTargets.Field | AttributeTargets.Property)]
	class EncodeAsCamelCaseAttribute : Attribute
	{
	}
}
