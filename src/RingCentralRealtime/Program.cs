/*
 * Process entry point that connects to Redis, builds a blob-backed token cache, and hands both to
 * the realtime host through an agent factory. Initialize is called before the storage account and
 * config are read. Any exception during setup or Start is logged as a top-level error and Main
 * then returns.
 */
using Microsoft.Extensions.Logging;
using StackExchange.Redis;
using Microsoft.WindowsAzure.Storage.Blob;
using RealtimeCommon;
using RingCentralCommon.Api;

namespace RingCentralRealtime
{
	internal static class Program
	{
		static void Main(string[] args)
		{
			bool isProduction = true;

			RealtimeProcess rt = new RealtimeProcess("ringcentral-realtime", isProduction);

			var logger = rt.LoggerFactory.CreateLogger(typeof(Program));

			try
			{
				rt.Initialize();

				CloudBlobClient cloudBlobClient = rt.CloudStorageAccount.CreateCloudBlobClient();
				var tokenCache = new BlobTokenCache(cloudBlobClient);
				var connection = ConnectionMultiplexer.Connect(rt.Config["RedisConfig"]);
				var agentFactory = new RingCentralAgentFactory(tokenCache, connection);

				rt.Start(agentFactory);
			}
			catch(System.Exception ex)
			{
				logger.LogError(ex, "Top-level error");
			}
		}
	}
}
