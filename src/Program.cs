/*
 * Hosts the chat agent for one account. Main loads the account and its session file, then opens
 * two RabbitMQ channels: one publishes to the CRM queue, the other consumes the account's own
 * queue into ProcessMessage. It then starts the websocket connection and passes each settings line
 * read from standard input to UpdateBot. Every outgoing event goes through KirimRabbit as a JSON
 * object carrying AccountId and a Kind such as status, contact, account or bot. The static fields
 * hold state shared by the websocket handlers, the consumer callback and the reconnect loop.
 */
using BlibliSellerData;
using ChatManagerShared;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Websocket.Client;

namespace RalneMex
{
    public partial class Program
    {
        /// <summary>
        /// Set first in Main. SendChangeStatus, SendSessionExpired and RabbitAccountBOT read it,
        /// while RabbitContact and RabbitAccount use the account passed to them.
        /// </summary>
        public static Account Account { get; set; }

        // The session file's content; BlibliSession is the same object under the name the
        // websocket code uses.
        static BlibliSellerSession Session;
        static BlibliSellerSession BlibliSession => Session;
        static string Cookies;
        static string id_seller;
        /// <summary>
        /// Compared against websocket paths and image paths in PesanMasuk to decide which messages
        /// belong to this store and which side sent them.
        /// </summary>
        static string id_store;
        static SellerInfo objSellerBlibliSeller;

        static WebsocketClient client;
        static bool IsConnected;
        static bool IsExpired;
        static bool IsRunningReconnect;
        static CancellationTokenSource cancellationTokenSourceReconnnect;
        static readonly ManualResetEvent ExitEvent = new ManualResetEvent(false);

        /// <summary>
        /// Non-null once the first session notification has been turned into a chat message.
        /// PesanMasuk then stops rewriting notifications and, while AkunIdPesanPertama is null,
        /// gives chat messages a generated chatId.
        /// </summary>
        static string KontakIdPesanPertama;
        /// <summary>
        /// Key looked up inside keyed message data before the buyer id; PesanMasuk clears it after
        /// one successful use.
        /// </summary>
        static string AkunIdPesanPertama;

        // CRM messages sent to customers, waiting for the store message that answers them.
        static List<ListRabbit> ListPsnRbt = new List<ListRabbit>();

        static BlibliSellerOutbox Outbox;
        static AxInbox Inbox;
        static Chatbot Bot;
        static Chatbot Bot2;

        static int emailCount;
        static DateTime lastEmail;

        /// <summary>
        /// Publishing channel, used only inside KirimRabbit under a lock.
        /// </summary>
        static IModel rabbitChannel;

        /// <summary>
        /// Starts the agent for the account named by the first argument: reads its session,
        /// consumes its RabbitMQ queue, connects, then takes each line of standard input as the
        /// account's changed settings.
        /// </summary>
        static async Task Main(string[] args)
        {
            // First throws when no account has the given id, and args[0] throws when no argument
            // is given, so the process stops before connecting.
            Account = ChatM.Accounts.First(x => x.Id == args[0]);
            // The file name is appended directly to PathSessions, so that setting must end with a
            // directory separator.
            Session = JsonConvert.DeserializeObject<BlibliSellerSession>(File.ReadAllText($"{ChatM.PathSessions}ChatBlibliSellerCom-{Account.Id}.json"));

            var factory = new ConnectionFactory
            {
                HostName = ChatM.Cfg.RabbitHost,
                Port = ChatM.Cfg.RabbitPort,
                UserName = ChatM.Cfg.RabbitUser,
                Password = ChatM.Cfg.RabbitPassword
            };
            var connection = factory.CreateConnection();
            rabbitChannel = connection.CreateModel();
            // Durable, not exclusive, not auto-deleted. Declaring it makes sure the CRM queue
            // exists before anything is published to it.
            rabbitChannel.QueueDeclare(ChatM.Cfg.RabbitQueueCrm, true, false, false);

            var queue = ChatM.Cfg.RabbitQueuePrefix + Account.Id;
            // Consuming uses its own channel, so deliveries never share the channel that
            // KirimRabbit locks for publishing.
            var consumerChannel = connection.CreateModel();
            consumerChannel.QueueDeclare(queue, true, false, false);
            var consumer = new EventingBasicConsumer(consumerChannel);
            consumer.Received += (sender, ea) => ProcessMessage(JsonConvert.DeserializeObject<RabbitMsg>(Encoding.UTF8.GetString(ea.Body.Span)));
            // Auto-acknowledge: a message counts as handled once delivered, so a failure in
            // ProcessMessage does not bring it back.
            consumerChannel.BasicConsume(queue, true, consumer);

            await Start();

            string line;
            // Each line must be a whole Account as JSON. The loop ends at end of input, after
            // which the process waits on ExitEvent.
            while ((line = Console.ReadLine()) != null)
            {
                UpdateBot(JsonConvert.DeserializeObject<Account>(line));
            }

            ExitEvent.WaitOne();
        }

        /// <summary>
        /// Publishes one event, as JSON, on the CRM's queue.
        /// </summary>
        static void KirimRabbit(object data)
        {
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
            // A RabbitMQ channel must not be used by several threads at once, and publishes come
            // from websocket handlers and consumer callbacks, so the lock serializes them.
            lock (rabbitChannel)
            {
                // The empty exchange name is the default exchange, which routes by queue name
                // straight to the CRM queue.
                rabbitChannel.BasicPublish("", ChatM.Cfg.RabbitQueueCrm, null, body);
            }
        }

        static void SendChangeStatus(ChatM.NoboxAgent status)
        {
            try
            {
                KirimRabbit(new { AccountId = Account.Id, Kind = "status", status.IsReady, status.IsExpired });
            }
            catch (Exception e)
            {
                Log.Error($"SendChangeStatus step 0: {e.Message}");
            }
        }

        static Task SendSessionExpired()
        {
            try
            {
                KirimRabbit(new { AccountId = Account.Id, Kind = "session_expired", Account.Name });
            }
            catch (Exception e)
            {
                Log.Error($"SendSessionExpired step 0: {e.Message}");
            }
            // Publishing is synchronous; the completed task only lets callers await it.
            return Task.CompletedTask;
        }

        /// <summary>
        /// A customer's message for the CRM. While the bot is on, a text is also handed to the
        /// Inbox, which answers it.
        /// </summary>
        static async Task RabbitContact(BlibliSellerChatRoomsSessionbRecieve pesan, Account account, string content, string refId, bool realtime)
        {
            int step = 0;
            try
            {
                var from = BuyerId(pesan);
                KirimRabbit(new { AccountId = account.Id, Kind = "contact", From = from, Message = pesan, Content = content, RefId = refId });

                step = 1;
                // Only TEXT messages go to the Inbox, and only while Bot2 is set; the event above
                // is published either way.
                if (Bot2 != null && pesan.d.type == "TEXT")
                {
                    await Inbox.AddMessage(from, pesan.d.text.body);
                }
            }
            catch (Exception e)
            {
                Log.Error($"RabbitContact step {step}: {e.Message}");
            }
        }

        /// <summary>
        /// A store's message for the CRM, with the agent data of the CRM message it answers.
        /// </summary>
        static Task RabbitAccount(BlibliSellerChatRoomsSessionbRecieve pesan, Account account, string content, string idAgent, long idPesan, bool dariCRM, string refId, bool realtime)
        {
            try
            {
                KirimRabbit(new { AccountId = account.Id, Kind = "account", To = BuyerId(pesan), Message = pesan, Content = content, RefId = refId, IdAgent = idAgent, IdPesan = idPesan, dariCRM });
            }
            catch (Exception e)
            {
                Log.Error($"RabbitAccount step 0: {e.Message}");
            }
            return Task.CompletedTask;
        }

        static Task RabbitAccountBOT(string to, string text)
        {
            try
            {
                KirimRabbit(new { AccountId = Account.Id, Kind = "bot", To = to, Text = text });
            }
            catch (Exception e)
            {
                Log.Error($"RabbitAccountBOT step 0: {e.Message}");
            }
            return Task.CompletedTask;
        }

        // "sellerChat/chatRooms/C9_S1/chats/..." gives "C9".
        static string BuyerId(BlibliSellerChatRoomsSessionbRecieve pesan)
        {
            // A path with fewer than three segments throws here; the Rabbit helpers catch it and
            // log.
            return pesan.p.Split("/")[2].Split("_")[0];
        }

        /// <summary>
        /// Calls Start every few seconds until a connection happens or the token is cancelled.
        /// </summary>
        static async void ReconnectWebsocketClient(CancellationToken token)
        {
            // The loop keeps calling Start while this flag stays true. Cancelling the token makes
            // Task.Delay throw, which ends the loop through the catch.
            IsRunningReconnect = true;
            try
            {
                while (IsRunningReconnect)
                {
                    await Task.Delay(5000, token);
                    Log.Information("Reconnecting websocket...");
                    await Start();
                }
            }
            catch (Exception e)
            {
                Log.Debug("ReconnectWebsocketClient stopped: {0}", e.Message);
            }
        }

        static void StopReconnectWebsocketClient()
        {
            // Does nothing when no reconnect token source exists yet.
            cancellationTokenSourceReconnnect?.Cancel();
        }
    }
}
