/*
 * Reads data from Discord's REST API v10 with a bot token: the token's own application, the guilds
 * it belongs to, one guild's details and roles, and a guild's channels. Each public method sends a
 * GET through the private GetAsync helper, which prefixes the host, adds a "Bot" authorization
 * header and turns failed statuses into InvalidOperationException. The callers then parse the JSON
 * body into the small nested classes. One static HttpClient with a 25-second timeout serves every
 * call. Entries without an id are skipped, and a missing name falls back to the id.
 */
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace GUI_App
{
    public static class DiscordApi
    {
        /// <summary>
        /// One client is reused for every request rather than created per call, and CreateClient
        /// sets its timeout and User-Agent header once, before first use.
        /// </summary>
        private static readonly HttpClient Http = CreateClient();

        private static HttpClient CreateClient()
        {
            HttpClient client = new();
            // HttpClient cancels any request that runs longer than 25 seconds, and the caller sees
            // this as an exception thrown from SendAsync.
            client.Timeout = TimeSpan.FromSeconds(25);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("BestDiscordBot/1.0 (+https://discord.com)");
            return client;
        }

        /// <summary>
        /// Returns the parsed JSON object for the token's own application as it is, with no mapping
        /// to fields.
        /// </summary>
        public static async Task<JObject> GetApplicationAsync(string token)
        {
            string json = await GetAsync("/api/v10/applications/@me", token);
            return JObject.Parse(json);
        }

        /// <summary>
        /// Pages through the bot's guilds with the "after" cursor. Each request asks for up to 200,
        /// and the next page starts after the last id seen. Paging stops on an empty page, a short
        /// page, a missing last id, or after 10 pages, so at most 2000 guilds come back.
        /// </summary>
        public static async Task<List<GuildInfo>> GetGuildsAsync(string token)
        {
            List<GuildInfo> guilds = new();
            string? after = null;
            for (int page = 0; page < 10; page++)
            {
                string path = "/api/v10/users/@me/guilds?limit=200";
                if (!string.IsNullOrEmpty(after))
                    path += "&after=" + after;
                string json = await GetAsync(path, token);
                JArray batch = JArray.Parse(json);
                if (batch.Count == 0)
                    break;
                foreach (JToken item in batch)
                {
                    string id = item["id"]?.ToString() ?? "";
                    if (string.IsNullOrEmpty(id))
                        continue;
                    guilds.Add(new GuildInfo
                    {
                        Id = id,
                        Name = item["name"]?.ToString() ?? id,
                    });
                }
                // The cursor comes from the last raw item, even if the loop above skipped that
                // item for lacking an id. A null here ends paging.
                after = batch[batch.Count - 1]?["id"]?.ToString();
                if (batch.Count < 200 || string.IsNullOrEmpty(after))
                    break;
            }
            return guilds;
        }

        public static async Task<GuildDetails> GetGuildDetailsAsync(string token, string guildId)
        {
            string json = await GetAsync($"/api/v10/guilds/{guildId}", token);
            JObject guild = JObject.Parse(json);

            List<RoleInfo> roles = new();
            JArray? rolesArray = guild["roles"] as JArray;
            if (rolesArray != null)
            {
                foreach (JToken item in rolesArray)
                {
                    string rid = item["id"]?.ToString() ?? "";
                    // A role whose id equals the guild id is dropped, because in this API that is
                    // the guild's default everyone role.
                    if (string.IsNullOrEmpty(rid) || rid == guildId)
                        continue;
                    roles.Add(new RoleInfo
                    {
                        Id = rid,
                        Name = item["name"]?.ToString() ?? rid,
                        Position = item["position"]?.Value<int>() ?? 0,
                    });
                }
            }
            // Roles are sorted with the highest position first. Ties have no fixed order because
            // List.Sort is unstable.
            roles.Sort((a, b) => b.Position.CompareTo(a.Position));

            return new GuildDetails
            {
                Id = guild["id"]?.ToString() ?? guildId,
                Name = guild["name"]?.ToString() ?? guildId,
                OwnerId = guild["owner_id"]?.ToString() ?? "",
                SystemChannelId = guild["system_channel_id"]?.ToString() ?? "",
                Roles = roles,
            };
        }

        public static async Task<List<ChannelInfo>> GetGuildChannelsAsync(string token, string guildId)
        {
            string json = await GetAsync($"/api/v10/guilds/{guildId}/channels", token);
            JArray array = JArray.Parse(json);
            List<ChannelInfo> channels = new();
            foreach (JToken item in array)
            {
                // A missing type becomes -1, so that entry falls through the filter, which keeps
                // only types 0 and 5.
                int type = item["type"]?.Value<int>() ?? -1;
                if (type != 0 && type != 5)
                    continue;
                string cid = item["id"]?.ToString() ?? "";
                if (string.IsNullOrEmpty(cid))
                    continue;
                channels.Add(new ChannelInfo
                {
                    Id = cid,
                    Name = item["name"]?.ToString() ?? cid,
                    Type = type,
                    Position = item["position"]?.Value<int>() ?? 0,
                });
            }
            // Channels are sorted by ascending position, the opposite of the role order.
            channels.Sort((a, b) => a.Position.CompareTo(b.Position));
            return channels;
        }

        private static async Task<string> GetAsync(string path, string token)
        {
            using HttpRequestMessage request = new(HttpMethod.Get, "https://discord.com" + path);
            // TryAddWithoutValidation lets the "Bot "-prefixed token through without header format
            // checks.
            request.Headers.TryAddWithoutValidation("Authorization", "Bot " + token);
            using HttpResponseMessage response = await Http.SendAsync(request);
            // The body is read before the status check, but on failure only the status code goes
            // into the exception message, not the body.
            string body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // A 401 and a 429 each get their own message, and any other failing status reports
                // only its numeric code.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                    throw new InvalidOperationException("Discord rejected that bot token. Copy it again from the Bot tab.");
                if (response.StatusCode == HttpStatusCode.TooManyRequests)
                    throw new InvalidOperationException("Discord is rate limiting requests. Wait a moment and try again.");
                throw new InvalidOperationException($"Discord returned HTTP {(int)response.StatusCode}.");
            }
            return body;
        }

        public sealed class GuildInfo
        {
            public string Id { get; init; } = "";
            public string Name { get; init; } = "";
        }

        public sealed class ChannelInfo
        {
            public string Id { get; init; } = "";
            public string Name { get; init; } = "";
            public int Type { get; init; }
            public int Position { get; init; }
        }

        public sealed class RoleInfo
        {
            public string Id { get; init; } = "";
            public string Name { get; init; } = "";
            public int Position { get; init; }
        }

        public sealed class GuildDetails
        {
            public string Id { get; init; } = "";
            public string Name { get; init; } = "";
            public string OwnerId { get; init; } = "";
            public string SystemChannelId { get; init; } = "";
            public List<RoleInfo> Roles { get; init; } = new();
        }
    }
}
