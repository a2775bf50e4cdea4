/*
 * Starts or restarts one account's chat connection by tearing down any previous websocket client,
 * saving the session to disk, creating the outbox, inbox and optional chatbot on first use, then
 * opening a new websocket with the library's automatic reconnection turned off. Connection events
 * drive the rest. A successful connect reads the seller and store ids from the session cookies,
 * fetches seller info and logs the seller in. A lost or server-side disconnect marks the session
 * expired and may email a notice, while other disconnects start the manual reconnect loop.
 * UpdateBot swaps the chatbot when account settings change.
 */
using ChatManagerShared;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using Websocket.Client;
using Newtonsoft.Json;
using System.Net;
using WebClient = System.Net.WebClient;
using Serilog;
using Serilog.Events;
using static System.Net.Mime.MediaTypeNames;

namespace RalneMex {
    public partial class Program
    {
        /// <summary>
        /// Each step assignment records progress so the outer catch can report how far startup got.
        /// Start can run again over a live client, so it rebuilds the socket every time but reuses
        /// Outbox, Inbox and Bot2 once they exist.
        /// </summary>
        static async Task Start()
        {
            int step = 0;
            try
            {
                Log.Logger = ChatM.GetSerilogsAgent("BlibliSeller", Account.Name);

                if (client != null)
                {
                    // Stop and Dispose sit in separate swallowing try blocks, so a failed stop
                    // still lets the dispose run, and neither failure blocks the restart.
                    try
                    {
                        if (client.IsRunning)
                        {
                            await client.StopOrFail(WebSocketCloseStatus.NormalClosure, "Stopping");
                        }
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        client.Dispose();
                    }
                    catch (Exception)
                    {
                    }

                    // These two are cleared only when an old client existed, so values tied to the
                    // previous connection don't carry over to the new one.
                    AkunIdPesanPertama = null;
                    KontakIdPesanPertama = null;
                }

                step = 1;
                try
                {
                    // The session is written as JSON to a per-account file keyed by Account.Id; a
                    // write failure is logged and startup carries on.
                    System.IO.File.WriteAllText($"{ChatM.PathSessions}ChatBlibliSellerCom-{Account.Id}.json", Newtonsoft.Json.JsonConvert.SerializeObject(Session));
                }
                catch (Exception e)
                {
                    Log.Error("Error save session to json file, {0}", e.Message);
                }

                if (Outbox == null)
                {
                    // The outbox is built only on the first Start and sends through this class's
                    // text and image send methods.
                    Outbox = new BlibliSellerOutbox(Account, Session.IntervalMin, Session.IntervalMax);
                    Outbox.sendMessageText = SendMessageText;
                    Outbox.sendMessageImg = SendMessageImage;
                }

                if (Inbox == null)
                {
                    // Inbox is also created only once; UpdateBot later assigns its botProcess, so
                    // it depends on this having run.
                    Inbox = new AxInbox(Account);
                    Inbox.sendMessage = SendMessageText;
                    Inbox.rabbitAccountBOT = RabbitAccountBOT;
                }

                // The same cookie string is parsed again on connect to pull out the seller and
                // store ids.
                Cookies = BlibliSession.cookies;

                step = 2;

                Log.Debug("|=======================|");
                Log.Debug("|   CHAT BLIBLISELLER   |");
                Log.Debug("|=======================|");

                if (Account.BotActive == 1)
                {
                    // Because of the Bot2 check, Start initialises the bot only once; later bot
                    // changes go through UpdateBot. A failed BotInit is only logged, and Bot2 is
                    // still assigned and wired into the inbox.
                    if (Bot2 == null)
                    {
                        Log.Debug("Init bot...");

                        Bot = new Chatbot(Account.BotName, Account.BotEngine, Account.BotEndpoint, Account.BotChannel, Account.BotUsername, Account.BotPassword, Account.BotOptions, Account.Channel);
                        RsApi<object> bot_rs = await Bot.BotInit();
                        Bot2 = Bot;

                        Inbox.botProcess = Bot2.BotProcess;

                        if (bot_rs.IsError) Log.Error(bot_rs.ErrMsg);
                        else Log.Debug(bot_rs.Output);
                        bot_rs = null;
                    }
                }

                step = 3;

                // init websocket
                var factory = new Func<ClientWebSocket>(() => new ClientWebSocket
                {
                    Options =
                    {
                        KeepAliveInterval = TimeSpan.FromSeconds(5),
                    },
                });

                step = 4;
                // When the session carries no host, a fixed default host is used to build the
                // socket URL.
                BlibliSession.urlWs = String.IsNullOrEmpty(BlibliSession.urlWs)  ? "s-apse1b-nss-501.asia-southeast1.firebasedatabase.app" : BlibliSession.urlWs;

                var url = new Uri($"wss://{ BlibliSession.urlWs}/.ws?v=5&p=FIREBASE_APP_ID&ns=mta-app");

                step = 5;
                // Reconnection is disabled and every timeout is null, so the library never
                // reconnects on its own; recovery happens only through ReconnectWebsocketClient in
                // the handlers below.
                client = new WebsocketClient(url, factory)
                {
                    Name = "",
                    IsReconnectionEnabled = false,
                    ReconnectTimeout = null,
                    LostReconnectTimeout = null,
                    ErrorReconnectTimeout = null
                };

                step = 6;
                // In Websocket.Client this also fires on the first successful start with type
                // Initial, which takes the else branch and performs the login. Only type Lost is
                // treated as an expired session.
                client.ReconnectionHappened.Subscribe(async info => {
                    IsRunningReconnect = false;
                    if (info.Type == ReconnectionType.Lost)
                    {
                        IsExpired = true;
                        SendChangeStatus(new ChatM.NoboxAgent { IsReady = true, IsExpired = true });
                        Log.Warning("Session Expired");
                        await SendSessionExpired();
                    }
                    else
                    {
                        IsExpired = false;
                        Log.Information("\u001b[92mConnected to Socket " + "\u001b[97m");
                        // Only parts with exactly one '=' are used, and names are compared as-is,
                        // including any space left after ';'. For example, "Partners-User-Id=123"
                        // sets id_seller to "123".
                        BlibliSession.cookies.Split(";").ToList().ForEach(co =>
                        {
                            string[] d = co.Split("=");
                            if (d.Length == 2)
                            {
                                switch (d[0])
                                {
                                    case "Partners-User-Id":
                                        id_seller = d[1];
                                        break;
                                    case "Blibli-Extras-MerchantId":
                                        id_store = d[1];
                                        break;
                                }
                            }
                        });

                        // The handler is async void, so a failure is logged here rather than
                        // thrown on the thread pool, where it would end the process.
                        try
                        {
                            // If no matching cookie was found, id_store keeps whatever value it
                            // held before this connect.
                            objSellerBlibliSeller = await GetSellerInfo(id_store);
                            await Task.Run(() => LoginSeller(client));
                        }
                        catch (Exception e)
                        {
                            Log.Error("Cant Login Seller {0}", e.Message);
                        }
                    }
                });

                step = 7;
                // Every disconnect, including one caused by the stop in Start, first marks the
                // session expired and reports that status.
                client.DisconnectionHappened.Subscribe(info =>
                {
                  Program.IsExpired = true;
                  Program.SendChangeStatus(new ChatManagerShared.ChatM.NoboxAgent()
                  {
                    IsReady = true,
                    IsExpired = true
                  });
                  Log.Warning("\u001B[91mSocket Disconnected,\u001B[97m type: {type} {1}", info.Type, info.Exception?.Message);
                  if (info.Type != DisconnectionType.ByUser)
                  {
                    if (info.Type == DisconnectionType.Lost || info.Type == DisconnectionType.ByServer)
                    {
                      SendSessionExpired();
                      // Expiry emails are throttled: the first one is sent at once, and after that
                      // at most one per six hours. For example, if the last email went out at hour
                      // 0, a drop at hour 5 sends nothing, while one at hour 6.5 sends again.
                      if (emailCount == 0)
                      {
                        emailCount++;
                        lastEmail = DateTime.Now;
                        EmailHelper.SendNotifSessionExpire(ChatM.CurrentUser.Email, ChatM.CurrentUser, Program.Account);
                      }
                      else
                      {
                        if (lastEmail.AddHours(6.0) < DateTime.Now)
                        {
                          emailCount++;
                          lastEmail = DateTime.Now;
                          EmailHelper.SendNotifSessionExpire(ChatM.CurrentUser.Email, ChatM.CurrentUser, Program.Account);
                        }
                      }
                    }
                    else if (Program.IsConnected)
                    {
                      // Clearing IsConnected before restarting keeps a second disconnect event
                      // from starting another reconnect loop. The old loop is stopped and gets a
                      // fresh cancellation token.
                      Program.IsConnected = false;
                      Program.StopReconnectWebsocketClient();
                      Program.cancellationTokenSourceReconnnect = new CancellationTokenSource();
                      Program.ReconnectWebsocketClient(Program.cancellationTokenSourceReconnnect.Token);
                    }
                  }
                });

                step = 8;
                // Every incoming frame goes to PesanMasuk along with the current Account.
                client.MessageReceived.Subscribe(msg => Program.PesanMasuk(msg, Program.Account));

                step = 9;
                try
                {
                  // A failed start is reported as expired. The reconnect loop is started only if
                  // IsConnected was still set, and it is cleared first, as in the disconnect
                  // handler.
                  await client.StartOrFail();
                }
                catch (Exception e)
                {
                  SendChangeStatus(new ChatM.NoboxAgent()
                  {
                    IsReady = true,
                    IsExpired = true
                  });
                  if (IsConnected)
                  {
                    IsConnected = false;
                    Log.Error("Cant Start Websocket {0}", e.Message);
                    StopReconnectWebsocketClient();
                    cancellationTokenSourceReconnnect = new CancellationTokenSource();
                    ReconnectWebsocketClient(cancellationTokenSourceReconnnect.Token);
                  }
                }

                step = 11;
                // Start blocks here for up to ten seconds, or until ExitEvent is signalled, before
                // returning.
                ExitEvent.WaitOne(10000);
            }
            catch (Exception e)
            {
                Log.Error($"Start step {step}: {e.Message}");
            }
        }

        /// <summary>
        /// UpdateBot replaces Account and, unlike Start, rebuilds the bot every time it is active.
        /// Deactivation clears both bot references. Because it is async void, all errors are caught
        /// here and logged with the step reached.
        /// </summary>
        private static async void UpdateBot(Account account)
        {
            int step = 0;
            try
            {
                Account = account;
                step = 1;
                if (Account.BotActive == 1)
                {
                    Log.Debug("Init bot...");
                    Bot = new Chatbot(account.BotName, account.BotEngine, account.BotEndpoint, account.BotChannel, account.BotUsername, account.BotPassword, account.BotOptions, account.Channel);
                    RsApi<object> bot_rs = await Bot.BotInit();
                    Bot2 = Bot;
                    // This dereferences Inbox, which Start creates, so UpdateBot must run after
                    // Start.
                    Inbox.botProcess = Bot2.BotProcess;

                    if (bot_rs.IsError) Log.Error("{0}", bot_rs.ErrMsg);
                    else Log.Debug("{0}", bot_rs.Output);
                    bot_rs = null;
                }
                else
                {
                    Bot = null;
                    Bot2 = null;
                    Log.Debug("Successfully deactivated bot");
                }
            }
            catch (Exception e)
            {
                Log.Error("UpdateBot step {0}: {1}", step, e.Message);
            }

        }
    }
}
