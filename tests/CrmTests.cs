/*
 * Publishes CRM-side messages through agent.Publish and checks what the buyer's room then holds,
 * using Agent.WaitRoom to block until a count is reached and Agent.Room to read it once. Msg
 * builds the envelope, with Source choosing the kind of message (OutboxCRM, Campaign or
 * BotpressCloud), and Files builds the attachment list as a JSON string. Store replies are read
 * back from the "account" queue to check how they are linked to the CRM message that came before.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RalneMex.Tests
{
    /// <summary>
    /// Messages that the CRM queues for a customer.
    /// </summary>
    public class CrmTests
    {
        /// <summary>
        /// Data.Id is the CRM message id a later replyId refers to, and note shows up as IdAgent on
        /// that reply; an empty attachment adds no room entry.
        /// </summary>
        static object Msg(string source, string toId, long id, string body, string attachment = "", string note = null)
        {
            return new
            {
                Source = source,
                UserId = "1",
                ToId = toId,
                ToName = "Pembeli",
                Data = new { Id = id, Name = "Agen Ani", Body = body, Attachment = attachment },
                Detail = new { Id = 77, Body = body, Note = note, ProcessBy = 9 }
            };
        }

        /// <summary>
        /// Each name is used as both Filename and OriginalName; the room shows it as a URL under
        /// crm/file/.
        /// </summary>
        static string Files(params string[] names)
        {
            return JsonConvert.SerializeObject(names.Select(n => new { Filename = n, OriginalName = n }));
        }

        [Fact]
        public void CrmMessageReachesCustomerAndItsReplyKeepsTheAgent()
        {
            using var agent = new Agent("1");
            var buyer = Agent.NewBuyer();

            agent.Publish(Msg("OutboxCRM", buyer, 501, "Halo dari CRM", Files("a.png", "b.pdf"), "A7"));
            var room = Agent.WaitRoom("S100", buyer, 2);
            // The pause and second read make sure nothing arrives after the first two entries, so
            // a count of 2 means b.pdf added no entry of its own.
            Thread.Sleep(1000);
            room = Agent.Room("S100", buyer);

            Assert.Equal(2, room.Count);
            Assert.Equal("Halo dari CRM", (string)room[0]["text"]["body"]);
            Assert.Equal("https://localhost:5443/crm/file/a.png", (string)room[1]["image"]["imagePath"]);

            Agent.Post($"stub/store/S100/{buyer}", new { type = "TEXT", text = new { body = "balasan" }, replyId = 501 });
            // The predicate skips any other account messages and keeps only the reply with this
            // body.
            var reply = agent.Next("account", m => (string)m["Message"]["d"]["text"]["body"] == "balasan");
            // A reply whose replyId matches 501 takes its IdAgent from the note, its IdPesan from
            // the CRM id, and sets dariCRM.
            Assert.Equal("A7", (string)reply["IdAgent"]);
            Assert.Equal(501, (long)reply["IdPesan"]);
            Assert.True((bool)reply["dariCRM"]);

            Agent.Post($"stub/store/S100/{buyer}", new { type = "TEXT", text = new { body = "balasan lagi" }, replyId = 501 });
            var again = agent.Next("account", m => (string)m["Message"]["d"]["text"]["body"] == "balasan lagi");
            // A second reply to the same id gets the unlinked values again, so the link is used
            // only once.
            Assert.Equal("0", (string)again["IdAgent"]);
            Assert.Equal(0, (long)again["IdPesan"]);
        }

        [Fact]
        public void CampaignIsSentPacedBySession()
        {
            using var agent = new Agent("1");
            var buyerA = Agent.NewBuyer();
            var buyerB = Agent.NewBuyer();

            agent.Publish(Msg("Campaign", buyerA, 601, "Promo hari ini", Files("promo.png")));
            agent.Publish(Msg("Campaign", buyerB, 602, "Promo hari ini"));
            var first = Agent.WaitRoom("S100", buyerA, 2);
            // Buyer A expects two entries, text and promo.png, while buyer B, with no attachment,
            // expects only one.
            var second = Agent.WaitRoom("S100", buyerB, 1);

            Assert.Equal("Promo hari ini", (string)first[0]["text"]["body"]);
            Assert.Equal("https://localhost:5443/crm/file/promo.png", (string)first[1]["image"]["imagePath"]);
            Assert.Equal("Promo hari ini", (string)second[0]["text"]["body"]);
            // The session's IntervalMin..IntervalMax is 1..3 seconds.
            Assert.InRange((long)second[0]["createdAt"] - (long)first[1]["createdAt"], 1000, 4000);
        }

        [Fact]
        public void BotCloudRepliesAreRenderedByType()
        {
            using var agent = new Agent("1");
            var buyer = Agent.NewBuyer();
            var count = 0;
            // Each call publishes the type and payload as the Body, then waits for the room to
            // reach the running count, so every step must add exactly one entry.
            JArray Send(string type, object payload)
            {
                agent.Publish(Msg("BotpressCloud", buyer, 0, JsonConvert.SerializeObject(new { type, payload })));
                return Agent.WaitRoom("S100", buyer, ++count);
            }

            Send("text", new { text = "Halo!" });
            Send("choice", new { text = "Pilih:", options = new[] { new { label = "Ya", value = "ya" }, new { label = "Tidak", value = "tidak" } } });
            Send("location", new { address = "Monas", latitude = -6.2, longitude = 106.8 });
            Send("carousel", new { items = new[] { new { title = "A", subtitle = "a", imageUrl = "u1" }, new { title = "B", subtitle = "b", imageUrl = "u2" } } });
            Send("image", new { imageUrl = "https://localhost:5443/img/brosur.pdf" });
            var room = Send("image", new { imageUrl = "https://localhost:5443/img/foto.png" });

            // Bot text is prefixed with the bot's name and a colon, and each choice lists its
            // label and then the value to type.
            Assert.Equal("Bot Toko Contoh: Halo!", (string)room[0]["text"]["body"]);
            Assert.Equal("Bot Toko Contoh: Pilih:\n- Ya\n    ketik \"ya\"\n- Tidak\n    ketik \"tidak\"", (string)room[1]["text"]["body"]);
            Assert.Equal("Bot Toko Contoh: https://maps.google.com/maps?q=-6.2,106.8&z=20", (string)room[2]["text"]["body"]);
            Assert.Equal("Bot Toko Contoh: \n- A\na\nu1\n\n- B\nb\nu2\n", (string)room[3]["text"]["body"]);
            // An image URL ending in .pdf becomes a text entry, while the .png one below becomes
            // an image entry.
            Assert.Equal("Bot Toko Contoh: Image \nhttps://localhost:5443/img/brosur.pdf", (string)room[4]["text"]["body"]);
            Assert.Equal("https://localhost:5443/img/foto.png", (string)room[5]["image"]["imagePath"]);

            agent.Publish(Msg("BotpressCloud", buyer, 0, JsonConvert.SerializeObject(new { type = "quiz", payload = new { text = "?" } })));
            // An unknown type is only logged: the room still holds the six earlier entries.
            Assert.True(agent.WaitOutput("quiz not found in case"));
            Assert.Equal(6, Agent.Room("S100", buyer).Count);
        }
    }
}
