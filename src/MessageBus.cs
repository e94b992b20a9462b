/*
 * An in-process message bus: listeners register for an event, and a post calls each listener of that
 * event with the event's name and the posted data.
 */
using System;
using System.Collections.Generic;

namespace Xamarin.InsightsCore
{
	enum MessageBusEvent
	{
		SendDeviceInfo
	}

	static class MessageBus
	{
		static readonly List<KeyValuePair<MessageBusEvent, Action<string, object>>> listeners = new List<KeyValuePair<MessageBusEvent, Action<string, object>>> ();

		public static void AddListener (MessageBusEvent busEvent, Action<string, object> listener)
		{
			lock (listeners) {
				listeners.Add (new KeyValuePair<MessageBusEvent, Action<string, object>> (busEvent, listener));
			}
		}

		public static void Post (MessageBusEvent busEvent, object data = null)
		{
			KeyValuePair<MessageBusEvent, Action<string, object>>[] current;
			lock (listeners) {
				current = listeners.ToArray ();
			}
			foreach (var listener in current) {
				if (listener.Key == busEvent) {
					listener.Value (busEvent.ToString (), data);
				}
			}
		}
	}
}
