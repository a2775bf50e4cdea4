/*
 * Checks that a session ends on a revoked token, on unknown cookies, and on the server closing the
 * socket. In every case AssertExpired expects an expired status and a session_expired message
 * naming the store.
 */
using Xunit;

namespace RalneMex.Tests
{
    /// <summary>
    /// The end of a session: a revoked or unknown token, and the server closing the socket.
    /// </summary>
    public class SessionTests
    {
        static void AssertExpired(Agent agent)
        {
            Assert.NotNull(agent.Next("status", m => (bool)m["IsExpired"]));
            Assert.Equal("Toko Contoh", (string)agent.Next("session_expired")["Name"]);
        }

        [Fact]
        public void RevokedTokenEndsSession()
        {
            using var agent = new Agent("1");

            Agent.Post("stub/revoke/S100");

            AssertExpired(agent);
        }

        [Fact]
        public void UnknownCookiesEndSession()
        {
            // The saved session's cookie is replaced so the server does not know it; finally puts
            // the file back.
            var session = Path.Combine(AppContext.BaseDirectory, "sessions", "ChatBlibliSellerCom-1.json");
            var saved = File.ReadAllText(session);
            File.WriteAllText(session, saved.Replace("SESSION=contoh-100", "SESSION=kedaluwarsa"));
            try
            {
                using var agent = new Agent("1", waitReady: false);

                AssertExpired(agent);
            }
            finally
            {
                File.WriteAllText(session, saved);
            }
        }

        [Fact]
        public void ServerCloseEndsSessionAndMailsUser()
        {
            // Walks up from the output directory to the folder holding stubs, where the mail
            // directory is found.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            var mail = Path.Combine(dir.FullName, "stubs", "run", "mail", "new");
            // Mails are counted before the agent starts, so exactly one new file is expected
            // afterwards.
            var before = Directory.Exists(mail) ? Directory.GetFiles(mail).Length : 0;
            using var agent = new Agent("1");

            Agent.Post("stub/close/S100");

            AssertExpired(agent);
            Assert.True(agent.WaitOutput("Email session expired sent to admin@localhost"));
            Thread.Sleep(1000);
            // Sorting by write time makes Last the newest mail for the content checks.
            var mails = Directory.GetFiles(mail).OrderBy(File.GetLastWriteTimeUtc).ToArray();
            Assert.Equal(before + 1, mails.Length);
            var text = File.ReadAllText(mails.Last());
            Assert.Contains("To: admin@localhost", text);
            Assert.Contains("Toko Contoh", text);
        }
    }
}
