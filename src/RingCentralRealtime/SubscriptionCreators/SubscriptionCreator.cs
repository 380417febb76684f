/*
 * Base for subscription creators that only stores the IRealtimeAgent for subclasses to use.
 */
using RealtimeCommon.SubscriptionCreators;

namespace RingCentralRealtime.SubscriptionCreators
{
	internal abstract class SubscriptionCreator<T> : SubscriptionCreatorBase<T>
		where T : System.IDisposable
	{
		protected readonly IRealtimeAgent realtimeAgent;

		protected SubscriptionCreator(IRealtimeAgent realtimeAgent)
		{
			this.realtimeAgent = realtimeAgent;
		}
	}
}
