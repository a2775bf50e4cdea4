/*
 * Talks to the seller side in two ways. Api sends one HTTP call with the session's Cookie header
 * and returns the body or null, and GetApi turns that body into a typed object. The store,
 * product, order and send helpers build on these two. KirimFrame numbers and sends chat frames on
 * a websocket, which LoginSeller uses to authenticate with a token from the API and then subscribe
 * to the store's sessions.
 */
using BlibliSellerData;
using ChatManagerShared;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Websocket.Client;

namespace RalneMex
{
    public partial class Program
    {
        /// <summary>
        /// UseCookies is off, so the Cookie header that Api sets on each request is sent as given
        /// rather than managed by the handler.
        /// </summary>
        static readonly HttpClient http = new HttpClient(new HttpClientHandler { UseCookies = false });
        static int requestId;

        /// <summary>
        /// Takes a chat token from the seller API with the session's cookies, logs in with it and
        /// listens on the store's chat sessions.
        /// </summary>
        static async Task LoginSeller(WebsocketClient ws)
        {
            int step = 0;
            try
            {
                // A failed call gives null, and token?.token then sends a null cred instead of
                // throwing.
                var token = await GetApi<SellerToken>("chat/token");

                step = 1;
                KirimFrame(ws, "auth", new { cred = token?.token });

                step = 2;
                // For store S200 the path is sellerChat/storeChatSessions/S200/sessions.
                KirimFrame(ws, "q", new { p = $"sellerChat/storeChatSessions/{id_store}/sessions", h = "" });

                Log.Information("Login seller {0} store {1}", id_seller, id_store);
            }
            catch (Exception e)
            {
                Log.Error($"LoginSeller step {step}: {e.Message}");
            }
        }

        /// <summary>
        /// Listens on the chat room of one buyer.
        /// </summary>
        static Task BlibliSellerChatRooms(string id)
        {
            // Buyer and store are joined with an underscore: buyer B1 in store S200 gives
            // sellerChat/chatRooms/B1_S200/chats. The frame is sent on client, not on a socket
            // passed in.
            KirimFrame(client, "q", new { p = $"sellerChat/chatRooms/{id}_{id_store}/chats", h = "" });
            return Task.CompletedTask;
        }

        static void KirimFrame(WebsocketClient ws, string action, object body)
        {
            // Each frame is {t:"d", d:{r, a, b}}. Interlocked gives r a unique rising number even
            // across tasks, e.g. 5 after 4.
            ws.Send(JsonConvert.SerializeObject(new { t = "d", d = new { r = Interlocked.Increment(ref requestId), a = action, b = body } }));
        }

        static Task<SellerInfo> GetSellerInfo(string idStore)
        {
            return GetApi<SellerInfo>($"store/{idStore}");
        }

        static Task<ProductInfo> GetProductInfo(string productId, string skuId)
        {
            return GetApi<ProductInfo>($"products/{productId}/{skuId}");
        }

        static Task<InvoiceInfo> GetInvoiceInfo(string orderId)
        {
            return GetApi<InvoiceInfo>($"orders/{orderId}");
        }

        static string getSellerAccountName()
        {
            return objSellerBlibliSeller?.Data?.Name;
        }

        static string GenerateRandom()
        {
            return Random.Shared.Next(100000000, int.MaxValue).ToString();
        }

        static bool IsImage(string extension)
        {
            return new[] { ".jpg", ".jpeg", ".png", ".gif", ".webp" }.Contains(extension.ToLower());
        }

        static async Task SendMessageText(string message, string to, long idOutbox = 0, long idCampaign = 0, long processBy = 0, string IdAlias = "")
        {
            // Logs only on success. A failure was already logged by Api, and nothing is thrown to
            // the caller.
            if (await Api(HttpMethod.Post, $"chat/{to}/text", new { text = message }) != null)
            {
                Log.Information($"From: {getSellerAccountName()} | To: {to} | Send Text: {message}");
            }
        }

        static async Task SendMessageImage(string url, string to, string toName, long idOutbox, long idCampaign, long processBy, string note, string IdAlias)
        {
            if (await Api(HttpMethod.Post, $"chat/{to}/image", new { imageUrl = url }) != null)
            {
                Log.Information($"From: {getSellerAccountName()} | To: {to} | Send Image: {url}");
            }
        }

        static async Task<T> GetApi<T>(string path) where T : class
        {
            var body = await Api(HttpMethod.Get, path, null);
            // A null result passes straight through. A body that isn't valid JSON for T throws
            // here, outside Api's catch.
            return body == null ? null : JsonConvert.DeserializeObject<T>(body);
        }

        /// <summary>
        /// One call to the seller API with the session's cookies: the answer's text, or null when
        /// it fails.
        /// </summary>
        static async Task<string> Api(HttpMethod method, string path, object data)
        {
            try
            {
                using var req = new HttpRequestMessage(method, ChatM.Cfg.SellerApiUrl + path);
                req.Headers.TryAddWithoutValidation("Cookie", Cookies);
                if (data != null) req.Content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");

                var res = await http.SendAsync(req);
                var body = await res.Content.ReadAsStringAsync();
                // Any other status is logged with its code and body and falls through to null, as
                // an exception does.
                if (res.IsSuccessStatusCode) return body;

                Log.Error("{0} {1}: {2} {3}", method, path, (int)res.StatusCode, body);
            }
            catch (Exception e)
            {
                Log.Error("{0} {1}: {2}", method, path, e.Message);
            }
            return null;
        }
    }
}
