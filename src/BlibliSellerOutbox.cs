/*
 * Sends campaign messages in the background. AddMessage only puts an item on an unbounded channel.
 * Kirim, started by the constructor, reads items one at a time and works through each item's
 * customers in order. The sendMessageText and sendMessageImg delegates must be assigned before the
 * first item is queued.
 */
using ChatManagerShared;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace RalneMex
{
    /// <summary>
    /// Queues campaign messages and sends them one customer at a time: the texts, then the files,
    /// then a random wait of IntervalMin..IntervalMax seconds before the next customer.
    /// </summary>
    public class BlibliSellerOutbox
    {
        public Func<string, string, long, long, long, string, Task> sendMessageText;
        public Func<string, string, string, long, long, long, string, string, Task> sendMessageImg;

        private readonly Account account;
        private readonly int intervalMin;
        private readonly int intervalMax;
        /// <summary>
        /// The channel is unbounded and never completed, so TryWrite doesn't block and Kirim keeps
        /// waiting for more items.
        /// </summary>
        private readonly Channel<OutboxItem> antrian = Channel.CreateUnbounded<OutboxItem>();

        public BlibliSellerOutbox(Account account, int intervalMin, int intervalMax)
        {
            this.account = account;
            this.intervalMin = intervalMin;
            this.intervalMax = intervalMax;
            // Starts the loop fire-and-forget: it runs for the object's lifetime and its task
            // isn't awaited.
            Task.Run(Kirim);
        }

        public void AddMessage(List<IdNama> customers, List<string> texts, List<ObsalinFile> files, bool flag, long idOutbox, long idCampaign, long processBy)
        {
            antrian.Writer.TryWrite(new OutboxItem(customers, texts, files, idOutbox, idCampaign, processBy));
        }

        private async Task Kirim()
        {
            await foreach (var item in antrian.Reader.ReadAllAsync())
            {
                foreach (var customer in item.Customers)
                {
                    int step = 0;
                    // A failure drops this customer's remaining texts and files but not the rest
                    // of the item. The step logs 0 for texts and 1 for files.
                    try
                    {
                        foreach (var text in item.Texts)
                        {
                            // Empty or null texts are skipped, and the rest go out before any
                            // file.
                            if (!string.IsNullOrEmpty(text)) await sendMessageText(text, customer.Id, item.IdOutbox, item.IdCampaign, item.ProcessBy, "");
                        }

                        step = 1;
                        foreach (var file in item.Files)
                        {
                            await sendMessageImg(file.Filename, customer.Id, customer.Nama, item.IdOutbox, item.IdCampaign, item.ProcessBy, file.Caption, "");
                        }

                        Log.Information("Outbox {0}: campaign {1} sent to {2}", account.Name, item.IdCampaign, customer.Id);
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Outbox step {step}: {e.Message}");
                    }

                    // The wait runs after every customer, failed or not. With intervalMin 5,
                    // intervalMax 15 and NextDouble 0.3, the wait is 5 + 0.3 × 10 = 8 seconds.
                    await Task.Delay(TimeSpan.FromSeconds(intervalMin + Random.Shared.NextDouble() * (intervalMax - intervalMin)));
                }
            }
        }

        private record OutboxItem(List<IdNama> Customers, List<string> Texts, List<ObsalinFile> Files, long IdOutbox, long IdCampaign, long ProcessBy);
    }
}
