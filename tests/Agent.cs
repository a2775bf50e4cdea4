using System.Diagnostics;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RalneMex.Tests
{
    /// <summary>
    /// Runs the agent for one account as its start command does, against what stubs/start.sh
    /// runs, and reads what it sends to the CRM's queue.
    /// </summary>
    public sealed class Agent : IDisposable
    {
        public const string CrmQueue = "crm.blibliseller";
        static readonly HttpClient http = new HttpClient { BaseAddress = new Uri("https://localhost:5443/") };

        readonly IConnection connection;
        readonly IModel channel;
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();

        public IModel Channel => channel;
        public string AccountId { get; }
        public JObject Ready { get; }

        /// <summary>
        /// With run false, only the queues are made ready, for a test that runs the agent's code
        /// in its own process.
        /// </summary>
        public Agent(string accountId, bool waitReady = true, bool run = true)
        {
            AccountId = accountId;
            connection = new ConnectionFactory { HostName = "localhost" }.CreateConnection();
            channel = connection.CreateModel();
            channel.QueueDeclare(CrmQueue, true, false, false);
            channel.QueuePurge(CrmQueue);
            channel.QueueDeclare("blibliseller." + accountId, true, false, false);
            channel.QueuePurge("blibliseller." + accountId);

            if (!run) return;
            process = Process.Start(new ProcessStartInfo("dotnet", $"RalneMex.dll {accountId}")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();

            if (waitReady) Ready = Next("status", m => !(bool)m["IsExpired"]);
        }

        /// <summary>
        /// The next message of this kind for the account on the CRM's queue, or null when none
        /// comes in time. Messages of other kinds are passed over.
        /// </summary>
        public JObject Next(string kind, Func<JObject, bool> match = null, int seconds = 20)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                var res = channel.BasicGet(CrmQueue, true);
                if (res == null)
                {
                    Thread.Sleep(100);
                    continue;
                }
                var msg = JObject.Parse(Encoding.UTF8.GetString(res.Body.Span));
                if ((string)msg["AccountId"] == AccountId && (string)msg["Kind"] == kind && (match == null || match(msg))) return msg;
            }
            return null;
        }

        public void Publish(object msg)
        {
            channel.BasicPublish("", "blibliseller." + AccountId, null, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(msg)));
        }

        /// <summary>
        /// One line on the agent's standard input: the account's changed settings.
        /// </summary>
        public void Input(JObject account)
        {
            process.StandardInput.WriteLine(account.ToString(Formatting.None));
        }

        /// <summary>
        /// Waits until the agent has printed the text the given number of times.
        /// </summary>
        public bool WaitOutput(string text, int times = 1, int seconds = 30)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                lock (output)
                {
                    if (output.ToString().Split(text).Length > times) return true;
                }
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>
        /// A buyer id of its own, so that a test finds its room empty however often it runs.
        /// </summary>
        public static string NewBuyer()
        {
            return "B" + Guid.NewGuid().ToString("N")[..8];
        }

        public static object Text(string body)
        {
            return new { type = "TEXT", text = new { body } };
        }

        public static JToken Post(string path, object body = null)
        {
            var res = http.PostAsync(path, new StringContent(JsonConvert.SerializeObject(body ?? new { }), Encoding.UTF8, "application/json")).Result;
            res.EnsureSuccessStatusCode();
            var text = res.Content.ReadAsStringAsync().Result;
            return text == "" ? null : JToken.Parse(text);
        }

        public static JArray Room(string store, string buyer)
        {
            return JArray.Parse(http.GetStringAsync($"stub/room/{store}/{buyer}").Result);
        }

        /// <summary>
        /// The room once it holds at least count messages, or as it is when time runs out.
        /// </summary>
        public static JArray WaitRoom(string store, string buyer, int count, int seconds = 20)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            var room = Room(store, buyer);
            while (room.Count < count && DateTime.Now < until)
            {
                Thread.Sleep(100);
                room = Room(store, buyer);
            }
            return room;
        }

        public static JObject Account(string id)
        {
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")));
            return (JObject)settings["Accounts"].First(a => (string)a["Id"] == id);
        }

        public void Dispose()
        {
            process?.Kill(true);
            process?.WaitForExit();
            channel.Dispose();
            connection.Dispose();
        }
    }
}
