/*
 * Integration tests for the RingCentral realtime agent that need local services running: Redis on
 * the default port, the development storage emulator for the token blobs, and the stub REST server
 * on port 8089. The static constructor points ApiClient at that server and stores a token under
 * "dcg-with-token" before any test runs, so agents built with that id can authenticate while
 * "dcg-without-token" has no blob. Agents come from the factory with one shared token cache and
 * one Redis connection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage;
using Newtonsoft.Json;
using RealtimeCommon;
using RingCentral;
using RingCentralCommon.Api;
using RingCentralRealtime.Providers;
using StackExchange.Redis;
using Xunit;

namespace RingCentralRealtime.Tests
{
	// Needs stubs/services running.
	public class RealtimeTests
	{
		private static readonly ConnectionMultiplexer redis = ConnectionMultiplexer.Connect("localhost:6379");
		private static readonly BlobTokenCache tokenCache = new BlobTokenCache(CloudStorageAccount.DevelopmentStorageAccount.CreateCloudBlobClient());

		static RealtimeTests()
		{
			// ApiClient reads this variable in a field initializer, so it must be set before any
			// agent is built, and the port must match the one given to the stub server.
			Environment.SetEnvironmentVariable("RINGCENTRAL_SERVER", "http://127.0.0.1:8089");
			var container = CloudStorageAccount.DevelopmentStorageAccount.CreateCloudBlobClient().GetContainerReference(BlobTokenCache.ContainerName);
			container.CreateIfNotExistsAsync().Wait();
			// BlobTokenCache downloads the blob named by the dcg id, and the stub server compares
			// the bearer header with its data file's token, so this text must equal that token.
			container.GetBlockBlobReference("dcg-with-token").UploadTextAsync("sample-access-token").Wait();
		}

		private static RealtimeConfig Config(string dcgId) => new RealtimeConfig { agentGuid = "test-agent", dcg_id = dcgId };

		private static RealtimeAgent CreateAgent(string dcgId) => (RealtimeAgent)new RingCentralAgentFactory(tokenCache, redis).CreateAgent(Config(dcgId));

		[Fact]
		public void StartAnswersQueriesOfEachConfiguredAgentUntilInputEnds()
		{
			var output = new StringWriter();
			Console.SetOut(output);
			Console.SetIn(new StringReader("update\nstats\n"));
			// Runs the program's entry point against the scripted input. The asserted lines show
			// each configured agent answering "stats" with a KeyNotFoundException whose message is
			// the query type, printed by the catch in RealtimeProcess.Start.
			typeof(RealtimeAgent).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
			Assert.Contains("sample-agent-1: KeyNotFoundException: stats", output.ToString());
			Assert.Contains("sample-agent-2: KeyNotFoundException: stats", output.ToString());
		}

		[Fact]
		public async Task UpdateMakesApiClientFromNewConfig()
		{
			var agent = CreateAgent("dcg-without-token");
			// Without a token blob, the download fails before any request is sent. After Update,
			// the same property must give a client built from the new dcg id.
			await Assert.ThrowsAsync<StorageException>(() => agent.ApiClient.GetCallQueuePresence("1001"));
			await agent.Update(Config("dcg-with-token"));
			Assert.Equal(2, (await agent.ApiClient.GetCallQueuePresence("1001")).records.Length);
		}

		[Fact]
		public async Task ExtensionPresenceReachesOnlyItsExtensionsHandlersUntilDisposed()
		{
			var log = new StringWriter();
			Console.SetOut(log);
			// Console.SetOut wraps the writer in one that locks itself on each call, so taking the
			// same lock keeps this read apart from log writes on other threads.
			Func<string> logged = () => { lock (Console.Out) return log.ToString(); };
			var notifications = ((IRealtimeAgent)CreateAgent("dcg-with-token")).Notifications;
			var first = new ConcurrentQueue<string>();
			var second = new ConcurrentQueue<string>();
			var subscription = notifications.SubscribeToExtensionPresence("101", evt => first.Enqueue(evt.body.telephonyStatus));
			notifications.SubscribeToExtensionPresence("102", evt => second.Enqueue(evt.body.telephonyStatus));
			// Publishes straight to the Redis channel named by the subscription type, so no
			// RingCentral connection is involved.
			Func<string, Task> publish = message => redis.GetSubscriber().PublishAsync(RedisChannel.Literal(NotificationsConnection.SubscriptionType_ExtensionPresence), message);
			Func<string, string, Task> publishEvent = (id, status) => publish(JsonConvert.SerializeObject(new ExtensionPresenceEvent { body = new ExtensionPresenceEventBody { extensionId = id, telephonyStatus = status } }));

			await publishEvent("101", "Ringing");
			// The malformed messages and the event for extension 103, which has no handler, sit
			// between valid events to show that later events are still delivered.
			await publish("not json");
			await publish("");
			await publish("{}");
			await publishEvent("102", "CallConnected");
			await publishEvent("103", "OnHold");
			await Until(() => first.Count == 1 && second.Count == 1);
			subscription.Dispose();
			await publishEvent("101", "NoCall");
			await publishEvent("102", "NoCall");
			await Until(() => second.Count == 2 && logged().Contains("Null data returned"));
			// Gives a late delivery of 101's "NoCall" time to arrive, so the assertion below can
			// show that the disposed handler got nothing.
			await Task.Delay(200);

			Assert.Equal(new[] { "Ringing" }, first);
			Assert.Equal(new[] { "CallConnected", "NoCall" }, second);
			Assert.Contains("Error encountered when deserializing data for topic: extensionPresence", logged());
			Assert.Contains("Null data returned for topic: extensionPresence", logged());
		}

		[Fact]
		public async Task QueuePresenceDispatchesEachQueueAndSkipsOneThatFails()
		{
			var agent = CreateAgent("dcg-with-token");
			var provider = new QueuePresenceProvider(((IRealtimeAgent)agent).Logger, "UTC", false, agent, new Authenticator(tokenCache, agent.Config.dcg_id));
			var dispatched = new Dictionary<string, IEnumerable<CallQueueMemberPresence>>();
			// Each dispatch must carry exactly one id, and Add throws if a queue is dispatched
			// twice. The error argument is ignored.
			provider.Dispatched += (ids, stats, error) => dispatched.Add(ids.Single(), stats[ids.Single()]);

			// The stub server answers 404 for "unknown". The expected keys show that the failure
			// skips only that queue and keeps the others in order.
			await provider.Update(new[] { "1001", "unknown", "1002" });

			Assert.Equal(new[] { "1001", "1002" }, dispatched.Keys);
			Assert.Equal(new[] { "101 True", "102 False", "103 True" }, dispatched.Values.SelectMany(p => p).Select(p => p.member.id + " " + p.acceptCurrentQueueCalls));
		}

		/// <summary>
		/// Polls every 50 ms, at most 100 times (about 5 s), and returns without failing on
		/// timeout, so the assertions that follow report what was missing.
		/// </summary>
		private static async Task Until(Func<bool> condition)
		{
			for (int i = 0; i < 100 && !condition(); i++)
			{
				await Task.Delay(50);
			}
		}
	}
}
