/*
 * Per-config agent exposing its hub, logger, API client and presence notifications through
 * IRealtimeAgent. The constructor wires notifications to the shared Redis multiplexer and builds
 * the API client; OnUpdate rebuilds only the API client from the new config, keeping the
 * notifications connection. Start and shutdown hooks do nothing, and every data query fails with
 * KeyNotFoundException naming the query type.
 */
using System.Threading.Tasks;
using RealtimeCommon;
using StackExchange.Redis;
using RingCentralCommon.Api;
using Microsoft.Extensions.Logging;

namespace RingCentralRealtime
{
	public interface IRealtimeAgent
	{
		IAgentHub AgentHub { get; }
		IRealtimeContextLogger Logger { get; }
		IApiClient ApiClient { get; }
		INotificationsConnection Notifications { get; }
	}

	public sealed class RealtimeAgent : RealtimeAgentBase, IRealtimeAgent
	{
		private readonly ITokenCache tokenCache;

		/// <summary>
		/// Explicit interface members re-expose the base class's hub and logger.
		/// </summary>
		IAgentHub IRealtimeAgent.AgentHub => base.AgentHub;
		IRealtimeContextLogger IRealtimeAgent.Logger => base.Logger;

		private ApiClient apiClient;
		public IApiClient ApiClient => apiClient;
		

		private readonly NotificationsConnection notifications;
		public INotificationsConnection Notifications => notifications;


		public RealtimeAgent(ILoggerFactory loggerFactory, RealtimeConfig rtConfig, ITokenCache tokenCache, IConnectionMultiplexer connectionMultiplexer) : base(loggerFactory, rtConfig)
		{
			this.tokenCache = tokenCache;
			this.notifications = new NotificationsConnection(Logger, connectionMultiplexer);
			LoadApiClient(rtConfig);
		}

		protected override void OnShutdown()
		{
		}

		protected override void OnStart()
		{
		}

		protected override Task OnUpdate(RealtimeConfig rtConfig)
		{
			LoadApiClient(rtConfig);
			return Task.CompletedTask;
		}

		protected override Task<System.Collections.Generic.IEnumerable<object>> RunDataQuery(string queryType)
		{
			return Task.FromException<System.Collections.Generic.IEnumerable<object>>(new System.Collections.Generic.KeyNotFoundException(queryType));
		}

		private void LoadApiClient(RealtimeConfig rtConfig)
		{
			var authenticator = new Authenticator(tokenCache, rtConfig.dcg_id);
			// Replaces the field, so anyone who read ApiClient earlier keeps the previous
			// instance.
			apiClient = new ApiClient(rtConfig.client_id, rtConfig.client_secret, authenticator, isProduction: true);
		}
	}
}
