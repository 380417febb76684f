/*
 * Creates one RealtimeAgent per config, each with its own logger factory keyed by agentGuid, while
 * every agent shares the single token cache and Redis multiplexer given at construction.
 */
using StackExchange.Redis;
using RingCentralCommon.Api;
using RealtimeCommon;


namespace RingCentralRealtime
{
	public class RingCentralAgentFactory : AgentFactoryBase
	{
		private readonly ITokenCache tokenCache;

		private IConnectionMultiplexer connectionMultiplexer;
		
		public RingCentralAgentFactory(ITokenCache tokenCache, IConnectionMultiplexer connectionMultiplexer)
		{
			this.connectionMultiplexer = connectionMultiplexer;
			this.tokenCache = tokenCache;
		}

		public override IRealtimeAgentInstance CreateAgent(RealtimeConfig rtConfig)
		{
			var agentLoggerFactory = CreateAgentLoggerFactory(rtConfig.agentGuid);
			return new RealtimeAgent(agentLoggerFactory, rtConfig, tokenCache, connectionMultiplexer);
		}
	}
}
