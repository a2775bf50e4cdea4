using System.Reflection;
using ChatManagerShared;
using Newtonsoft.Json;
using Websocket.Client;
using Xunit;

namespace RalneMex.Tests
{
    /// <summary>
    /// A connection error while connected. No event of the stand-in gives one, so the
    /// agent's own Start runs here, connected as far as it knows, against a host that refuses
    /// the connection, and the host is put right while it reconnects.
    /// </summary>
    public class ReconnectTests
    {
        static readonly Type program = typeof(Program);

        static FieldInfo Field(string name) => program.GetField(name, BindingFlags.NonPublic | BindingFlags.Static);

        [Fact]
        public async Task ConnectionErrorWhileConnectedReconnects()
        {
            using var crm = new Agent("1", waitReady: false, run: false);
            var path = Path.Combine(AppContext.BaseDirectory, "sessions", "ChatBlibliSellerCom-1.json");
            var saved = File.ReadAllText(path);
            dynamic session = JsonConvert.DeserializeObject(saved, Field("Session").FieldType);
            try
            {
                Program.Account = ChatM.Accounts.First(a => a.Id == "1");
                Field("rabbitChannel").SetValue(null, crm.Channel);
                Field("IsConnected").SetValue(null, true);
                session.urlWs = "localhost:1";
                Field("Session").SetValue(null, session);

                await (Task)program.GetMethod("Start", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                Assert.NotNull(crm.Next("status", m => (bool)m["IsExpired"], seconds: 1));
                session.urlWs = "localhost:5443";

                Assert.NotNull(crm.Next("status", m => !(bool)m["IsExpired"], seconds: 30));
            }
            finally
            {
                Field("IsConnected").SetValue(null, false);
                program.GetMethod("StopReconnectWebsocketClient", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                ((WebsocketClient)Field("client").GetValue(null)).Dispose();
                File.WriteAllText(path, saved);
            }
        }
    }
}
