// Stands in for the Zalrotor POS: its HTTP client cache and its JSON helpers for the ExtJson fields.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Zalrotor.Core.Helpers
{
    public class HttpClientConfiguration
    {
        public Uri BaseAddress { get; set; }
        public bool AcceptApplicationJson { get; set; }
    }

    public static class HttpClientFactory
    {
        private static readonly ConcurrentDictionary<string, HttpClient> _clients = new ConcurrentDictionary<string, HttpClient>();

        public static HttpClient GetOrCreate(HttpClientConfiguration configuration, Action<HttpClient> configure = null, string key = null)
        {
            return _clients.GetOrAdd(key ?? configuration.BaseAddress.ToString(), _ =>
            {
                var client = new HttpClient { BaseAddress = configuration.BaseAddress };
                if (configuration.AcceptApplicationJson)
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                configure?.Invoke(client);
                return client;
            });
        }
    }

    public static class JsonExtensions
    {
        public static T FromJson<T>(this string json, string key)
        {
            var token = string.IsNullOrEmpty(json) ? null : JObject.Parse(json)[key];
            return token == null ? default(T) : token.ToObject<T>();
        }

        public static string UpdateJson<T>(this string json, string key, T value)
        {
            var obj = string.IsNullOrEmpty(json) ? new JObject() : JObject.Parse(json);
            obj[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            return obj.ToString(Formatting.None);
        }
    }
}
