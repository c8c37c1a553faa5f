/*
 * Wraps a JSON REST service that uses bearer-token authentication. Each request method gets a
 * client from GetHttpClient, which logs in first when no token is held, and then sends the call; a
 * success response is deserialized or reported as true. A 401 response triggers one RefreshToken
 * call and a single retry with autoRefreshToken set to false, so a second 401 is not retried. Any
 * other failure is logged and yields default(TResponse) or false. The access token is the only
 * mutable state: all calls share it, and each successful login replaces it.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using Zalrotor.Core;
using Zalrotor.Core.Helpers;

namespace Zalrotor.Pos.Extension.NTree
{
	public class NTreeApiClient
	{

		private LogManager _log = new LogManager(typeof(NTreeApiClient));
		/// <summary>
		/// Bearer token from the last successful login; it stays null until RefreshToken succeeds.
		/// </summary>
		private string _accessToken;
		private string _url;
		private string _clientId;
		private string _clientSecret;

		public NTreeApiClient(string url, string clientId, string clientSecret)
		{
			this._url = url;
			this._clientId = clientId;
			this._clientSecret = clientSecret;
		}

		private HttpClient GetHttpClient()
		{
			if (string.IsNullOrEmpty(this._accessToken))
			{
				// Blocks until the login finishes; if the login fails the token stays empty, so
				// the same check runs again on the next call.
				Task.Run(() => this.RefreshToken()).Wait();
			}
			// The callback sets the bearer header, and the key string includes the token, so after
			// a refresh a different key is requested than the one built with the old token.
			return HttpClientFactory.GetOrCreate(new HttpClientConfiguration{ BaseAddress = new Uri(this._url), AcceptApplicationJson = true }, httpClient =>
			{
				httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", this._accessToken);
			}, "NTreeApiClient_" + this._accessToken);
		}

		public async Task<TResponse> Post<TResponse, TRequest>(string resourceUri, TRequest request, bool autoRefreshToken = true)
		{
			var response = await this.GetHttpClient().PostAsync(resourceUri, new StringContent(JsonConvert.SerializeObject(request), System.Text.Encoding.UTF8, "application/json"));

			if (response.IsSuccessStatusCode)
			{
				return JsonConvert.DeserializeObject<TResponse>(await response.Content.ReadAsStringAsync());
			}

            // Only a 401 leads to a refresh; other error codes go straight to the log.
            if (autoRefreshToken && response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // If the refresh fails, control falls through to the log line and the default
                // result.
                if(await this.RefreshToken())
                return await this.Post<TResponse, TRequest>(resourceUri, request, false);
            }
            _log.LogError($"POST {resourceUri} returned {response.StatusCode} reason {response.ReasonPhrase}");
            // For reference types this is null, the same value a JSON null body would deserialize
            // to.
            return default(TResponse);
		}

        public async Task<TResponse> Get<TResponse>(string resourceUri, bool autoRefreshToken = true)
        {
            var response = await this.GetHttpClient().GetAsync(resourceUri);

            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<TResponse>(await response.Content.ReadAsStringAsync());
            }

            if (autoRefreshToken && response.StatusCode == HttpStatusCode.Unauthorized)
            {
                if (await this.RefreshToken())
                    return await this.Get<TResponse>(resourceUri, false);
            }
            _log.LogError($"GET {resourceUri} returned {response.StatusCode} reason {response.ReasonPhrase}");
            return default(TResponse);
        }

        public async Task<bool> Delete(string resourceUri, bool autoRefreshToken = true)
		{
			// The response body is ignored; only the status code decides the result.
			var response = await this.GetHttpClient().DeleteAsync(resourceUri);

            if (response.IsSuccessStatusCode)
            {
                return true;
            }

            if (autoRefreshToken && response.StatusCode == HttpStatusCode.Unauthorized)
            {
                if (await this.RefreshToken())
                    return await this.Delete(resourceUri, false);
            }
            _log.LogError($"DELETE {resourceUri} returned {response.StatusCode} reason {response.ReasonPhrase}");
            return false;
		}


        public async Task<bool> Patch<TRequest>(string resourceUri, TRequest payload, bool autoRefreshToken = true)
        {
			// Built as a request message and sent through SendAsync; as with Delete, only success
			// or failure is returned.
			var request = new HttpRequestMessage(HttpMethod.Patch, resourceUri)
			{
				Content = new StringContent(JsonConvert.SerializeObject(payload), System.Text.Encoding.UTF8, "application/json"),
			};

			var response = await this.GetHttpClient().SendAsync(request);
            
            if (response.IsSuccessStatusCode)
            {
                return true;
            }

            if (autoRefreshToken && response.StatusCode == HttpStatusCode.Unauthorized)
            {
                if (await this.RefreshToken())
                    return await this.Patch(resourceUri, payload, false);
            }
            _log.LogError($"PATCH {resourceUri} returned {response.StatusCode} reason {response.ReasonPhrase}");
            return false;
        }

		public async Task<bool> RefreshToken()
		{
			// Created without the bearer-header callback, so the login request is configured
			// separately from the authenticated clients.
			var httpClient = HttpClientFactory.GetOrCreate(new HttpClientConfiguration { BaseAddress = new Uri(this._url), AcceptApplicationJson = true });
			var login = new LoginDto
			{
				ClientName = this._clientId,
				ClientSecret = this._clientSecret,
				DropRefreshTokens = true,
			};

			var response = await httpClient.PostAsync("/plugin/misc/webshop/api/Auth/login", new StringContent(JsonConvert.SerializeObject(login), System.Text.Encoding.UTF8, "application/json"));

			if (response.IsSuccessStatusCode)
			{
				var auth = JsonConvert.DeserializeObject<AuthResultDto>(await response.Content.ReadAsStringAsync());
				// Replacing the token changes the key that GetHttpClient builds on its next call.
				this._accessToken = auth.AccessToken;
				return true;
			}
			// A failed login leaves the previous token unchanged.
			return false;
		}
	}
}
