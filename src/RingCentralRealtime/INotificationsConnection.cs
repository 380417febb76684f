/*
 * Declares the contract for registering a per-extension presence callback whose returned handle
 * cancels that registration.
 */
using System;
using RingCentral;

namespace RingCentralRealtime
{
	public interface INotificationsConnection
	{
		IDisposable SubscribeToExtensionPresence(string extensionId, Action<ExtensionPresenceEvent> handler);
	}
}
