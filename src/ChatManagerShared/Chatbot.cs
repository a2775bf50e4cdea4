/*
 * Wraps one bot engine over HTTP. BotInit posts the username and password to the login path and
 * keeps the returned token. BotProcess posts a customer's id and text to the answer path with that
 * token as bearer and returns the engine's reply list. BotInit must succeed first, since the token
 * stays null until then.
 */
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace ChatManagerShared
{
    /// <summary>
    /// The account's bot: logs in to the bot engine at its endpoint and asks it for the replies to
    /// a customer's text.
    /// </summary>
    public class Chatbot
    {
        /// <summary>
        /// One HttpClient is shared by all Chatbot instances.
        /// </summary>
        private static readonly HttpClient http = new HttpClient();

        private readonly string name;
        private readonly string endpoint;
        private readonly string username;
        private readonly string password;
        private string token;

        public Chatbot(string name, string engine, string endpoint, string channel, string username, string password, string options, string accountChannel)
        {
            this.name = name;
            this.endpoint = endpoint;
            this.username = username;
            this.password = password;
        }

        public async Task<RsApi<object>> BotInit()
        {
            var rs = new RsApi<object>();
            try
            {
                var res = await http.PostAsync(endpoint + "login", Json(new { username, password }));
                var body = await res.Content.ReadAsStringAsync();
                if (!res.IsSuccessStatusCode)
                {
                    rs.IsError = true;
                    // The text starts with the bot's name, e.g. "Bot Toko login failed: ...",
                    // which the tests wait for in the output.
                    rs.ErrMsg = $"{name} login failed: {(int)res.StatusCode} {body}";
                    return rs;
                }

                // This is reached only on success, so a later failed login leaves the earlier
                // token in place.
                token = JsonConvert.DeserializeObject<BotToken>(body).token;
                rs.Output = $"{name} ready";
            }
            catch (Exception e)
            {
                rs.IsError = true;
                rs.ErrMsg = $"{name} login failed: {e.Message}";
            }
            return rs;
        }

        /// <summary>
        /// The bot's replies to one text of a customer, or null when the engine fails.
        /// </summary>
        public async Task<List<string>> BotProcess(string from, string text)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, endpoint + "answer") { Content = Json(new { user = from, text }) };
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                var res = await http.SendAsync(req);
                var body = await res.Content.ReadAsStringAsync();
                if (!res.IsSuccessStatusCode)
                {
                    Log.Error("BotProcess {0}: {1} {2}", name, (int)res.StatusCode, body);
                    // Returns null on failure, as distinct from an empty list, which means the
                    // engine answered with no replies.
                    return null;
                }
                return JsonConvert.DeserializeObject<BotAnswer>(body).replies;
            }
            catch (Exception e)
            {
                Log.Error("BotProcess {0}: {1}", name, e.Message);
                return null;
            }
        }

        private static StringContent Json(object data)
        {
            // Serializes with Newtonsoft and sends the result as UTF-8 application/json.
            return new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");
        }

        private class BotToken
        {
            public string token { get; set; }
        }

        private class BotAnswer
        {
            public List<string> replies { get; set; }
        }
    }
}
