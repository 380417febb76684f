/*
 * Routes extension presence messages from a single Redis pub/sub channel to callbacks registered
 * per extension id. The first subscribe call opens the channel subscription under a lock; every
 * call then adds its handler to a map keyed by extension id and returns a disposable that removes
 * it again. Each incoming message is parsed from JSON; null, empty or unparsable payloads are
 * logged and dropped, otherwise every handler registered for the body's extensionId runs. The map
 * is replaced by reassignment rather than mutated, so dispatch iterates the snapshot it read.
 */
using System;
using System.Collections.Immutable;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RealtimeCommon;
using RingCentral;
using StackExchange.Redis;

namespace RingCentralRealtime
{
	public class NotificationsConnection : INotificationsConnection
	{
		public const string SubscriptionType_ExtensionPresence = "extensionPresence";

		private readonly IConnectionMultiplexer connection;
		private readonly IRealtimeContextLogger logger;

		/// <summary>
		/// Read and set only inside the lock, so the channel subscription is made at most once per
		/// instance.
		/// </summary>
		private bool extensionPresenceSubscribed = false;
		/// <summary>
		/// Sets are keyed by delegate equality, so registering the same handler twice for one id
		/// leaves a single entry.
		/// </summary>
		private ImmutableDictionary<string, ImmutableHashSet<Action<ExtensionPresenceEvent>>> extensionPresenceHandlerMap = ImmutableDictionary<string, ImmutableHashSet<Action<ExtensionPresenceEvent>>>.Empty;
		private readonly object extensionPresenceSubscribeLock = new object();

		public NotificationsConnection(IRealtimeContextLogger logger, IConnectionMultiplexer connection)
		{
			this.logger = logger.SubLogger("NotificationsConnection");
			this.connection = connection;
		}


		public IDisposable SubscribeToExtensionPresence(string extensionId, Action<ExtensionPresenceEvent> handler)
		{
			EnsureExtensionPresenceSubscriptionExists();
			// AddHandlerToHandlerMap returns a new map, and the field is reassigned with it.
			extensionPresenceHandlerMap = AddHandlerToHandlerMap(extensionPresenceHandlerMap, extensionId, handler);
			return CreateExtensionPresenceSubscriptionReceipt(extensionId, handler);
		}

		private void EnsureExtensionPresenceSubscriptionExists()
		{
			lock (extensionPresenceSubscribeLock)
			{
				if (!extensionPresenceSubscribed)
				{
					CreateExtensionPresenceSubscription();
				}
			}
		}

		private void CreateExtensionPresenceSubscription()
		{
			var subscriber = connection.GetSubscriber();
			subscriber.Subscribe(SubscriptionType_ExtensionPresence, ExtensionPresenceMessageHandler);
			extensionPresenceSubscribed = true;
		}

		private IDisposable CreateExtensionPresenceSubscriptionReceipt(string extensionId, Action<ExtensionPresenceEvent> handler)
		{
			return new DisposeAction(() =>
			{
				// Disposing removes only this handler for this id, and a second dispose finds
				// nothing and does nothing; an id whose set becomes empty keeps its key with an
				// empty set.
				if (extensionPresenceHandlerMap.TryGetValue(extensionId, out var handlers)
					&& handlers.Contains(handler))
				{
					extensionPresenceHandlerMap = extensionPresenceHandlerMap.SetItem(extensionId, handlers.Remove(handler));
				}
			});
		}

		private void ExtensionPresenceMessageHandler(RedisChannel topic, RedisValue value)
		{
			var evt = ParseSubscriptionData<ExtensionPresenceEvent>(topic, value);
			// The body is needed for its extensionId, so messages without one are skipped.
			if (evt == null || evt.body == null)
			{
				return;
			}

			// Messages for extension ids with no registered handlers are ignored.
			if (extensionPresenceHandlerMap.TryGetValue(evt.body.extensionId, out var handlers))
			{
				foreach (var handler in handlers)
				{
					handler(evt);
				}
			}
		}

		/// <summary>
		/// Example: {"101": {h1}} with key "101" and h2 gives {"101": {h1, h2}}; a new key "102"
		/// starts from an empty set and gives {"102": {h2}} alongside it.
		/// </summary>
		private static ImmutableDictionary<string, ImmutableHashSet<Action<T>>> AddHandlerToHandlerMap<T>(ImmutableDictionary<string, ImmutableHashSet<Action<T>>> handlerMap, string key, Action<T> handler)
		{
			if (!handlerMap.TryGetValue(key, out var handlers))
			{
				handlers = ImmutableHashSet<Action<T>>.Empty;
			}
			return handlerMap.SetItem(key, handlers.Add(handler));
		}


		private T ParseSubscriptionData<T>(RedisChannel topic, RedisValue value)
		{
			// All three failure paths return default(T), which is null for the event class, and
			// the message handler treats null as nothing to dispatch.
			if (value.IsNullOrEmpty)
			{
				logger.Log(LogLevel.Warning, null, "Null data returned for topic: {0}", topic);
				return default(T);
			}

			T data;
			try
			{
				data = JsonConvert.DeserializeObject<T>(value);
			}
			catch (Exception ex)
			{
				logger.Log(LogLevel.Error, ex, "Error encountered when deserializing data for topic: {0}", topic);
				return default(T);
			}

			if (data == null)
			{
				logger.Log(LogLevel.Warning, null, "Null result after deserializing data for topic: {0}", topic);
				return default(T);
			}

			logger.Log(LogLevel.Debug, null, "Received data for topic: {0}", topic);
			return data;
		}
	}
}
