/*
 * End-to-end checks of account 2's bot. A customer text must come back as a bot reply both on the
 * CRM queue and in the stub chat room. Switching the bot off, or giving it a wrong password
 * through standard input, must leave texts reaching the CRM as contacts with no bot reply.
 */
using Xunit;

namespace RalneMex.Tests
{
    /// <summary>
    /// The account's bot answering customers, and its settings changed while running.
    /// </summary>
    public class BotTests
    {
        [Fact]
        public void BotAnswersCustomerText()
        {
            using var agent = new Agent("2");
            var buyer = Agent.NewBuyer();

            Agent.Post($"stub/buyer/S200/{buyer}", Agent.Text("ada stok?"));
            var bot = agent.Next("bot");

            Assert.Equal(buyer, (string)bot["To"]);
            Assert.Equal($"Halo {buyer}, pesan \"ada stok?\" sudah kami terima.", (string)bot["Text"]);
            // Index 1 is the reply, after the buyer's own message at index 0.
            Assert.Equal((string)bot["Text"], (string)Agent.WaitRoom("S200", buyer, 2)[1]["text"]["body"]);
        }

        [Fact]
        public void BotSettingsChangeWhileRunning()
        {
            using var agent = new Agent("2");
            var buyer = Agent.NewBuyer();
            // This matches BotInit's "{name} ready" message for the account's bot.
            Assert.True(agent.WaitOutput("Bot Toko ready"));
            var account = Agent.Account("2");

            account["BotActive"] = 0;
            agent.Input(account);
            Assert.True(agent.WaitOutput("Successfully deactivated bot"));
            Agent.Post($"stub/buyer/S200/{buyer}", Agent.Text("halo"));
            Assert.NotNull(agent.Next("contact"));
            // Three seconds without a bot message counts as no reply.
            Assert.Null(agent.Next("bot", seconds: 3));

            account["BotActive"] = 1;
            account["BotPassword"] = "salah";
            agent.Input(account);
            Assert.True(agent.WaitOutput("Bot Toko login failed"));
            Agent.Post($"stub/buyer/S200/{buyer}", Agent.Text("halo lagi"));
            Assert.NotNull(agent.Next("contact"));
            Assert.Null(agent.Next("bot", seconds: 3));

            account["BotPassword"] = "rahasia";
            agent.Input(account);
            // This waits for two occurrences, since the startup "ready" is already in the output.
            Assert.True(agent.WaitOutput("Bot Toko ready", 2));
            Agent.Post($"stub/buyer/S200/{buyer}", Agent.Text("masih ada?"));
            Assert.Contains("masih ada?", (string)agent.Next("bot")["Text"]);
        }
    }
}
