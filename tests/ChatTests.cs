/*
 * Drives the agent for account "1" by posting buyer and store chat events to the stub routes, then
 * reads what it publishes on the "contact" and "account" queues through Next. Each test builds its
 * own disposable Agent and a fresh buyer, so rooms and queued messages from other tests do not mix
 * in. Most tests first post a buyer text and consume its contact message, so the following Next
 * calls see only what the case under test produces. A Next call with a short timeout that returns
 * null shows that nothing more was published.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace RalneMex.Tests
{
    /// <summary>
    /// Start, and the chat's messages reaching the CRM.
    /// </summary>
    public class ChatTests
    {
        [Fact]
        public void StartReportsReady()
        {
            using var agent = new Agent("1");

            // The constructor waits for readiness unless waitReady is false, so Ready already
            // holds the status here; a ready report must also not be marked expired.
            Assert.True((bool)agent.Ready["IsReady"]);
            Assert.False((bool)agent.Ready["IsExpired"]);
        }

        [Fact]
        public void SellerInfoErrorIsLoggedNotFatal()
        {
            // settings.json in the output directory is rewritten so the seller-api path points at
            // the stub room route; the finally block restores the saved text so later tests read
            // the usual settings.
            var settings = Path.Combine(AppContext.BaseDirectory, "settings.json");
            var saved = File.ReadAllText(settings);
            File.WriteAllText(settings, saved.Replace("5443/seller-api/", "5443/stub/room/"));
            try
            {
                // waitReady is false because this test only needs the logged line, not a ready
                // report.
                using var agent = new Agent("1", waitReady: false);

                Assert.True(agent.WaitOutput("Cant Login Seller"));
            }
            finally
            {
                File.WriteAllText(settings, saved);
            }
        }

        [Fact]
        public void CustomerMessagesReachCrmOnce()
        {
            using var agent = new Agent("1");
            var buyer = Agent.NewBuyer();

            // Text bodies arrive nested under Message.d.text.body, and From is the buyer id used
            // in the route.
            Agent.Post($"stub/buyer/S100/{buyer}", Agent.Text("halo kak"));
            var first = agent.Next("contact");
            Assert.Equal(buyer, (string)first["From"]);
            Assert.Equal("halo kak", (string)first["Message"]["d"]["text"]["body"]);

            Agent.Post($"stub/buyer/S100/{buyer}", Agent.Text("masih ada?"));
            Assert.Equal("masih ada?", (string)agent.Next("contact")["Message"]["d"]["text"]["body"]);

            Agent.Post($"stub/buyer/S100/{buyer}", new { type = "IMAGE", image = new { imagePath = "https://localhost:5443/img/foto.jpg" } });
            Assert.Equal("https://localhost:5443/img/foto.jpg", (string)agent.Next("contact")["Message"]["d"]["image"]["imagePath"]);

            // Unlike images, the sticker path sits directly on d and is not nested under a
            // type-named object.
            Agent.Post($"stub/buyer/S100/{buyer}", new { type = "STICKER", stickerPath = "https://localhost:5443/img/stiker.png" });
            Assert.Equal("https://localhost:5443/img/stiker.png", (string)agent.Next("contact")["Message"]["d"]["stickerPath"]);

            // Four posts were each read once above, so a null within 2 seconds shows no post was
            // published twice.
            Assert.Null(agent.Next("contact", seconds: 2));
        }

        [Fact]
        public void StoreMessageReachesCrmWithoutAgent()
        {
            using var agent = new Agent("1");
            var buyer = Agent.NewBuyer();
            Agent.Post($"stub/buyer/S100/{buyer}", Agent.Text("halo"));
            Assert.NotNull(agent.Next("contact"));

            Agent.Post($"stub/store/S100/{buyer}", Agent.Text("iya kak"));
            var store = agent.Next("account");

            Assert.Equal(buyer, (string)store["To"]);
            Assert.Equal("iya kak", (string)store["Message"]["d"]["text"]["body"]);
            // With no CRM message being replied to, the store message carries IdAgent "0", IdPesan
            // 0 and dariCRM false; CrmTests covers the replied case.
            Assert.Equal("0", (string)store["IdAgent"]);
            Assert.Equal(0, (long)store["IdPesan"]);
            Assert.False((bool)store["dariCRM"]);

            Agent.Post($"stub/store/S100/{buyer}", new { type = "PRODUCT", products = new Dictionary<string, string> { ["0"] = "P1||SKU-1", ["1"] = "P1||SKU-2" }, text = new { body = "cek ini kak" } });
            // One product message with two entries and a body becomes three account messages:
            // PRODUCT, TEXT, PRODUCT. Select is lazy, so the three Next calls run inside
            // Assert.Equal, and the ?. turns a missing message into a null entry and a failed
            // comparison rather than an exception.
            var types = Enumerable.Range(0, 3).Select(i => (string)agent.Next("account")?["Message"]["d"]["type"]);
            Assert.Equal(new[] { "PRODUCT", "TEXT", "PRODUCT" }, types);
            Assert.Null(agent.Next("account", seconds: 2));
        }

        [Fact]
        public void ProductCarriesItsDetails()
        {
            using var agent = new Agent("1");
            var buyer = Agent.NewBuyer();
            Agent.Post($"stub/buyer/S100/{buyer}", Agent.Text("halo"));
            Assert.NotNull(agent.Next("contact"));

            Agent.Post($"stub/buyer/S100/{buyer}", new { type = "PRODUCT", products = new Dictionary<string, string> { ["0"] = "P1||SKU-1" } });
            var msg = agent.Next("contact");
            // Content is itself a JSON string and needs a second parse.
            var produk = JObject.Parse((string)msg["Content"]);

            // RefId joins the id and SKU from "P1||SKU-1" with an underscore, while the name,
            // price, stock and image are not in the post at all.
            Assert.Equal("P1_SKU-1", (string)msg["RefId"]);
            Assert.Equal("P1", (string)produk["Id"]);
            Assert.Equal("Kaos Polos", (string)produk["Name"]);
            Assert.Equal("75000", (string)produk["Price"]);
            Assert.Equal("12", (string)produk["Stock"]);
            Assert.Equal("https://localhost:5443/img/kaos-1.jpg", (string)produk["Image"]);
        }

        [Fact]
        public void OrderCarriesInvoiceSummary()
        {
            using var agent = new Agent("1");
            var buyer = Agent.NewBuyer();
            Agent.Post($"stub/buyer/S100/{buyer}", Agent.Text("halo"));
            Assert.NotNull(agent.Next("contact"));

            Agent.Post($"stub/buyer/S100/{buyer}", new { type = "ORDER", orders = new Dictionary<string, object> { ["0"] = new { orderId = "O1" } } });
            var msg = agent.Next("contact");
            var order = JObject.Parse((string)msg["Content"]);

            Assert.Equal("O1", (string)msg["RefId"]);
            // The post gives only the order id; the summary names the first item and counts the
            // other two of the three items in items, which is also a JSON string.
            Assert.Equal("Kaos Polos & 2 +", (string)order["nama_produk"]);
            Assert.Equal(3, JArray.Parse((string)order["items"]).Count);
            Assert.Equal(6, (int)order["jumlah_produk"]);
            Assert.Equal("10000", (string)order["diskon"]);
            Assert.Equal("canceled", (string)order["status_order"]);
        }
    }
}
