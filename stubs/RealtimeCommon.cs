// Stand-in for the maker's RealtimeCommon library (not served): the host of the agents. Its hub, which commands
// agents on many machines, is played by standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using CloudStorageAccount = Microsoft.WindowsAzure.Storage.CloudStorageAccount;

namespace RealtimeCommon
{
	public class RealtimeConfig
	{
		public string agentGuid, client_id, client_secret, dcg_id;
	}

	public interface IAgentHub
	{
	}

	public interface IRealtimeContextLogger
	{
		IRealtimeContextLogger SubLogger(string context);
		void Log(LogLevel level, Exception ex, string format, params object[] args);
	}

	public class RealtimeContextLogger(ILoggerFactory loggerFactory, string context) : IRealtimeContextLogger
	{
		public IRealtimeContextLogger SubLogger(string subContext) => new RealtimeContextLogger(loggerFactory, context + "." + subContext);
		public void Log(LogLevel level, Exception ex, string format, params object[] args) => loggerFactory.CreateLogger(context).Log(level, ex, format, args);
	}

	public sealed class DisposeAction(Action action) : IDisposable
	{
		public void Dispose() => action();
	}

	public interface IRealtimeAgentInstance
	{
		void Start(IAgentHub agentHub);
		Task Update(RealtimeConfig rtConfig);
		Task<IEnumerable<object>> Query(string queryType);
		void Shutdown();
	}

	public abstract class RealtimeAgentBase(ILoggerFactory loggerFactory, RealtimeConfig rtConfig) : IRealtimeAgentInstance
	{
		protected IAgentHub AgentHub { get; private set; }
		protected IRealtimeContextLogger Logger { get; } = new RealtimeContextLogger(loggerFactory, rtConfig.agentGuid);
		public RealtimeConfig Config { get; private set; } = rtConfig;

		public void Start(IAgentHub agentHub)
		{
			AgentHub = agentHub;
			OnStart();
		}

		public Task Update(RealtimeConfig rtConfig)
		{
			Config = rtConfig;
			return OnUpdate(rtConfig);
		}

		public Task<IEnumerable<object>> Query(string queryType) => RunDataQuery(queryType);
		public void Shutdown() => OnShutdown();
		protected abstract void OnStart();
		protected abstract Task OnUpdate(RealtimeConfig rtConfig);
		protected abstract Task<IEnumerable<object>> RunDataQuery(string queryType);
		protected abstract void OnShutdown();
	}

	public abstract class AgentFactoryBase
	{
		public abstract IRealtimeAgentInstance CreateAgent(RealtimeConfig rtConfig);

		protected internal static ILoggerFactory CreateAgentLoggerFactory(string agentGuid)
		{
			var loggerFactory = Microsoft.Extensions.Logging.LoggerFactory.Create(builder => builder.AddConsole());
			AppDomain.CurrentDomain.ProcessExit += (sender, e) => loggerFactory.Dispose();
			return loggerFactory;
		}
	}

	// Keeps no schedule: Update runs a round.
	public abstract class DailyStatsProvider<T>(IRealtimeContextLogger logger, string timeZone, bool updatePeriodically)
	{
		protected IRealtimeContextLogger Logger { get; } = logger;
		public event Action<string[], Dictionary<string, T>, Exception> Dispatched;
		public Task Update(IEnumerable<string> ids) => UpdateEntityStats(ids);
		protected abstract Task UpdateEntityStats(IEnumerable<string> ids);
		protected void Dispatch(string[] ids, Dictionary<string, T> stats, Exception error) => Dispatched?.Invoke(ids, stats, error);
	}

	public class RealtimeProcess(string name, bool isProduction) : IAgentHub
	{
		public ILoggerFactory LoggerFactory { get; } = AgentFactoryBase.CreateAgentLoggerFactory(name);
		public Dictionary<string, string> Config { get; private set; }
		public CloudStorageAccount CloudStorageAccount { get; private set; }

		public void Initialize()
		{
			Config = ReadSettings()["Config"].ToObject<Dictionary<string, string>>();
			CloudStorageAccount = CloudStorageAccount.Parse(Config["StorageConnectionString"]);
		}

		private JObject ReadSettings() => JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, name + ".json")));
		private RealtimeConfig[] ReadAgentConfigs() => ReadSettings()["Agents"].ToObject<RealtimeConfig[]>();

		public void Start(AgentFactoryBase agentFactory)
		{
			var agents = ReadAgentConfigs().ToDictionary(rtConfig => rtConfig.agentGuid, agentFactory.CreateAgent);
			agents.Values.ToList().ForEach(agent => agent.Start(this));
			for (string line; (line = Console.ReadLine()) != null;)
			{
				if (line == "update")
				{
					ReadAgentConfigs().Where(c => agents.ContainsKey(c.agentGuid)).ToList().ForEach(c => agents[c.agentGuid].Update(c).Wait());
					continue;
				}
				foreach (var pair in agents)
				{
					string answer;
					try
					{
						answer = string.Join(", ", pair.Value.Query(line).GetAwaiter().GetResult());
					}
					catch (Exception ex)
					{
						answer = ex.GetType().Name + ": " + ex.Message;
					}
					Console.WriteLine(pair.Key + ": " + answer);
				}
			}
			agents.Values.ToList().ForEach(agent => agent.Shutdown());
		}
	}
}

namespace RealtimeCommon.SubscriptionCreators
{
	public abstract class SubscriptionCreatorBase<T>
		where T : IDisposable
	{
	}
}
