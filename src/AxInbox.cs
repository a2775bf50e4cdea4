/*
 * Runs one customer text through botProcess and relays its replies in order. Each reply goes to
 * the customer through sendMessage, with zero ids and the bot's name, and then to rabbitAccountBOT
 * before the next reply starts. All three delegates must be assigned before AddMessage is called.
 */
using ChatManagerShared;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RalneMex
{
    /// <summary>
    /// Hands a customer's text to the bot, sends each of its replies to the customer and reports
    /// them to the CRM.
    /// </summary>
    public class AxInbox
    {
        public Func<string, string, long, long, long, string, Task> sendMessage;
        public Func<string, string, Task> rabbitAccountBOT;
        public Func<string, string, Task<List<string>>> botProcess;

        private readonly Account account;

        public AxInbox(Account account)
        {
            this.account = account;
        }

        public async Task AddMessage(string from, string text)
        {
            // The step is 0 while the bot is asked and 1 while replies go out. An error stops the
            // remaining replies and is only logged.
            int step = 0;
            try
            {
                var replies = await botProcess(from, text);
                if (replies == null) return;

                step = 1;
                foreach (var reply in replies)
                {
                    await sendMessage(reply, from, 0, 0, 0, account.BotName);
                    await rabbitAccountBOT(from, reply);
                }
            }
            catch (Exception e)
            {
                Log.Error($"Inbox step {step}: {e.Message}");
            }
        }
    }
}
