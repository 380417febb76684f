// Stand-in for the maker's RingCentralCommon library (not served): the access token cache in blob storage and
// the RingCentral REST client, with the members that RingCentralRealtime uses.
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json;
using RingCentral;

namespace RingCentralCommon.Api
{
	public interface ITokenCache
	{
		Task<string> GetToken(string key);
	}

	// The blob named by the key holds the access token; another program's sign-in writes it.
	public class BlobTokenCache(CloudBlobClient cloudBlobClient) : ITokenCache
	{
		public const string ContainerName = "ringcentral-tokens";

		public Task<string> GetToken(string key) => cloudBlobClient.GetContainerReference(ContainerName).GetBlockBlobReference(key).DownloadTextAsync();
	}

	public class Authenticator(ITokenCache tokenCache, string dcgId)
	{
		public Task<string> GetAccessToken() => tokenCache.GetToken(dcgId);
	}

	public interface IApiClient
	{
		Task<CallQueuePresence> GetCallQueuePresence(string queueId);
	}

	public class ApiClient(string clientId, string clientSecret, Authenticator authenticator, bool isProduction) : IApiClient
	{
		private static readonly HttpClient httpClient = new HttpClient();
		private readonly string server = Environment.GetEnvironmentVariable("RINGCENTRAL_SERVER")
			?? (isProduction ? "https://platform.ringcentral.com" : "https://platform.devtest.ringcentral.com");

		public async Task<CallQueuePresence> GetCallQueuePresence(string queueId)
		{
			var request = new HttpRequestMessage(HttpMethod.Get, $"{server}/restapi/v1.0/account/~/call-queues/{queueId}/presence");
			request.Headers.Add("Authorization", "Bearer " + await authenticator.GetAccessToken());
			using (var response = await httpClient.SendAsync(request))
			{
				return JsonConvert.DeserializeObject<CallQueuePresence>(await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync());
			}
		}
	}
}
