/*
 * Fetches member presence for each call queue id from the API and dispatches each queue's records
 * separately, keyed by that id. Queues are fetched one at a time, each call awaited before the
 * next. A failure for one queue is logged as a warning and the loop moves on to the next id.
 */
using RealtimeCommon;
using RingCentralCommon.Api;
using RingCentral;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;

namespace RingCentralRealtime.Providers
{
	public class QueuePresenceProvider : DailyStatsProvider<IEnumerable<CallQueueMemberPresence>>
	{
		private readonly IApiClient apiClient;
		public QueuePresenceProvider(IRealtimeContextLogger logger, string timeZone, bool updatePeriodically, RealtimeAgent rtAgent, Authenticator authenticator, bool isProduction = false)
			: base(logger, timeZone, updatePeriodically)
		{
			// Credentials come from the agent's config; isProduction defaults to false unless the
			// caller passes true.
			apiClient = new ApiClient(rtAgent.Config.client_id, rtAgent.Config.client_secret, authenticator, isProduction);
		}

		protected override async Task UpdateEntityStats(IEnumerable<string> ids)
		{
			foreach(string id in ids)
			{
				try
				{
					var results = await apiClient.GetCallQueuePresence(id);
					Dispatch(new string[] { id }, new Dictionary<string, IEnumerable<CallQueueMemberPresence>>()
					{
						{ id, results.records }
					}, null);
				}catch(Exception ex)
				{
					Logger.Log(Microsoft.Extensions.Logging.LogLevel.Warning, ex, "Failed to get presence for queue {0}", id);
				}
				
			}
		}
	}
}
