/*
 * Routes one queued message to delivery according to its Source. For "Campaign" it records the
 * outbox entry through Outbox.AddMessage and appends one ListRabbit entry for the body, plus one
 * per attachment, to the shared ListPsnRbt list. For "BotpressCloud" it parses a bot webhook from
 * the outbox body and turns each payload type into a text or image send, prefixed with the
 * matching account's bot name. Any other source appends one ListRabbit entry, then sends the body
 * text and the image attachments directly. A step counter advances as work proceeds, so the single
 * catch can log how far processing got.
 */
using ChatManagerShared;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RalneMex
{
    public partial class Program
    {
        /// <summary>
        /// Being async void, callers cannot await this method or observe its exceptions, so every
        /// failure, including those from the awaited sends, must be handled by the catch below.
        /// </summary>
        static async void ProcessMessage(RabbitMsg msg) 
        {
            // Holds the last stage reached; the catch logs it, so a failure while parsing
            // attachments reports 6 and one in the routing reports 7, 8 or 9.
            var step = 0;

            try 
            {
                step = 3;
                // Data carries the outbox row (Id, Attachment, Body, Name) and Detail carries the
                // campaign result (Body, Id, ProcessBy, Note); both are used by every branch
                // below.
                var dataOutbox = msg.Data;
                var campaignResult = msg.Detail;

                step = 4;
                // Outbox.AddMessage takes lists, so the single body and single recipient are
                // wrapped as one-element lists.
                var ls_message_out = new List<string>() { campaignResult.Body };
                var input_customer = new List<IdNama>() { new IdNama(msg.ToId, msg.ToName) };
                var ls_file = new List<ObsalinFile>();

                step = 5;
                // Gets one marker entry per attachment, so its count always equals the number of
                // files added to ls_file.
                var ls_file_caption_empty = new List<string>();

                // An empty or null Attachment skips parsing, leaving both lists empty.
                if (!string.IsNullOrEmpty(dataOutbox.Attachment))
                {
                    step = 6;
                    // Attachment holds a JSON array of UploadFile; invalid JSON throws here and is
                    // logged with step 6.
                    var tmp = JsonConvert.DeserializeObject<UploadFile[]>(dataOutbox.Attachment);
                    foreach (var file in tmp)
                    {
                        // Files are referenced by URL: the configured BaseUrl plus "file/" plus
                        // the stored file name, with no caption.
                        ls_file.Add(new ObsalinFile()
                        {
                            Filename = ChatM.Cfg.BaseUrl + "file/" + file.Filename,
                            Caption = ""
                        });
                        // Both branches of the condition yield the same marker text, so
                        // OriginalName does not change what is stored.
                        ls_file_caption_empty.Add(!string.IsNullOrEmpty(file.OriginalName) ? "[-|<=BlibliSeller=>|-]" : "[-|<=BlibliSeller=>|-]");
                    }
                }

                step = 7;
                // Source strings are matched exactly and case-sensitively; anything other than
                // these two values falls to the final else.
                if (msg.Source == "Campaign")
                {
                    // The false argument and the two ids link the stored message to this outbox
                    // row and campaign result; ProcessBy is passed as the sender.
                    Outbox.AddMessage(input_customer, ls_message_out, ls_file, false, dataOutbox.Id, campaignResult.Id, campaignResult.ProcessBy);
                    
                    // Within this branch Source is "Campaign", so dariCRM always evaluates to
                    // false here; a null Note is stored as "0".
                    ListPsnRbt.Add(new ListRabbit
                    {
                        IdTo = msg.ToId,
                        IdFrom = msg.Detail.ProcessBy.ToString(),
                        IdAgent = msg.Detail.Note == null ? "0" : msg.Detail.Note,
                        IdPesan = dataOutbox.Id,
                        Pesan = campaignResult.Body,
                        dariCRM = msg.Source == "OutboxCRM" //  untuk yg pakai blibli seller tidak ada crm , tapi sdh disiapkan jika nanti ada  crm
                    });

                    if (ls_file_caption_empty.Count() > 0)
                    {
                        // One extra queue entry per attachment, each carrying the marker text as
                        // its message instead of the body.
                        foreach (var ls in ls_file_caption_empty)
                            ListPsnRbt.Add(new ListRabbit
                            {
                                IdTo = msg.ToId,
                                IdFrom = msg.Detail.ProcessBy.ToString(),
                                IdAgent = msg.Detail.Note == null ? "0" : msg.Detail.Note,
                                IdPesan = dataOutbox.Id,
                                Pesan = ls,
                                dariCRM = msg.Source == "OutboxCRM" //  untuk yg pakai blibli seller tidak ada crm , tapi sdh disiapkan jika nanti ada  crm
                            });                       
                    }
                }
                else if (msg.Source == "BotpressCloud")
                {
                    //{"type":"message","conversationId":"abc123","payload":{"id":"5d13f827-cc41-43ea-957f-272de96e82ea","conversationId":"abc123","createdOn":"2022-04-01T01:51:06.702Z","authorId":"123","payload":{"type":"text","text":"Hello!"},"userId":"qww1-9273-9127-192","direction":"incoming","sent_on":"2022-04-01T01:51:06.683Z"}}
                    var data = JsonConvert.DeserializeObject<ChatM.BotCloudWebhook>(msg.Data.Body);
                    // Deserializing JSON null yields a null object, in which case nothing is sent
                    // for this message.
                    if (data != null) 
                    {
                        if (data.payload != null) 
                        {
                            // Picks the account whose Id equals msg.UserId; if none matches, acc
                            // is null and the first acc.BotName access throws, which the catch
                            // logs under step 7.
                            var acc = ChatM.Accounts.Where(x => x.Id == msg.UserId).FirstOrDefault();

                            // Each case sends at most one message and only when its required
                            // payload fields are non-null; unknown types only log a warning.
                            switch (data.type)
                            {
                                case "image":
                                    if (data.payload.imageUrl != null)
                                    {
                                        string fullUrl = (data.payload.imageUrl).ToString();

                                        // A URL whose extension IsImage accepts is sent as an
                                        // image; otherwise the URL is forwarded as text labelled
                                        // "Image".
                                        if (IsImage(Path.GetExtension(fullUrl)))
                                            // send image path url
                                            await SendMessageImage(fullUrl, msg.ToId, msg.ToName, dataOutbox.Id, 0, 0, campaignResult.Note, msg.Data.Name);
                                        else
                                            await SendMessageText(acc.BotName + ": Image \n" + data.payload.imageUrl.ToString(), msg.ToId, IdAlias: msg.Data.Name);
                                    }
                                    break;
                                case "audio":
                                    if (data.payload.audioUrl != null)
                                    {
                                        // Audio, video and file payloads are not uploaded; their
                                        // URLs are forwarded as labelled text.
                                        await SendMessageText(acc.BotName + ": Audio \n" + data.payload.audioUrl.ToString(), msg.ToId, IdAlias: msg.Data.Name);
                                    }
                                    break;
                                case "video":
                                    if (data.payload.videoUrl != null)
                                    {
                                        await SendMessageText(acc.BotName + ": Video \n" + data.payload.videoUrl.ToString(), msg.ToId, IdAlias: msg.Data.Name);
                                    }
                                    break;
                                case "file":
                                    // A title is required here, although only the URL is placed in
                                    // the text.
                                    if (data.payload.fileUrl != null && data.payload.title != null)
                                    {
                                        await SendMessageText(acc.BotName + ": File \n" + data.payload.fileUrl.ToString(), msg.ToId, IdAlias: msg.Data.Name);
                                    }
                                    break;
                                case "carousel":
                                    if (data.payload.items != null)
                                    {
                                        string _ret = "";
                                        string _retSub = "";
                                        // Each item becomes title, subtitle and image URL on
                                        // separate lines; entries after the first are prefixed
                                        // with a newline, so items A and B give "-
                                        // A\nsubA\nurlA\n\n- B\nsubB\nurlB\n".
                                        foreach (var item in data.payload.items)
                                        {
                                            _retSub = "- " + item.title.ToString() + "\n" + item.subtitle.ToString() + "\n" + item.imageUrl.ToString() + "\n" + "";
                                            _ret = _ret + (_ret == "" ? _retSub : "\n" + _retSub);
                                        }
                                        // An empty items array leaves _ret empty, so no message is
                                        // sent.
                                        if (_ret != "")
                                            await SendMessageText(acc.BotName + ": \n" + _ret, msg.ToId, 0, 0, 0, msg.Data.Name);
                                    }
                                    break;
                                case "card":
                                    // Card payloads are handled exactly like image payloads, using
                                    // only imageUrl.
                                    if (data.payload.imageUrl != null)
                                    {
                                        string fullUrl = (data.payload.imageUrl).ToString();

                                        if (IsImage(Path.GetExtension(fullUrl)))
                                            // send image path url
                                            await SendMessageImage(fullUrl, msg.ToId, msg.ToName, dataOutbox.Id, 0, 0, campaignResult.Note, msg.Data.Name);
                                        else
                                            await SendMessageText(acc.BotName + ": Image \n" + data.payload.imageUrl.ToString(), msg.ToId, IdAlias: msg.Data.Name);
                                    }
                                    break;
                                case "location":
                                    // Address must be present, but only latitude and longitude go
                                    // into the maps query link, at zoom 20.
                                    if (data.payload.address != null && data.payload.latitude != null && data.payload.longitude != null)
                                    {
                                        var url = "https://maps.google.com/maps?q={0},{1}&z=20";
                                        string urlAdd = string.Format(url, data.payload.latitude.ToString(), data.payload.longitude.ToString());

                                        await SendMessageText(acc.BotName + ": " + urlAdd, msg.ToId, 0, 0, 0, msg.Data.Name);
                                    }
                                    break;
                                case "choice":
                                    if (data.payload.options != null)
                                    {
                                        string _ret = "";
                                        string _retSub = "";
                                        // For an option labelled Yes with value 1 this yields "-
                                        // Yes" followed by an indented ketik "1" line; the payload
                                        // text is placed above the list.
                                        foreach (var item in data.payload.options)
                                        {
                                            var str = "- " + item.label.ToString() + "\n";
                                            string val = $"    ketik \"{item.value.ToString()}\"";
                                            _retSub = str + val;
                                            _ret = _ret + (_ret == "" ? _retSub : "\n" + _retSub);
                                        }
                                        if (_ret != "")
                                            await SendMessageText(acc.BotName + ": " + data.payload.text.ToString() + "\n" + _ret, msg.ToId, IdAlias: msg.Data.Name);
                                    }
                                    break;
                                case "dropdown":
                                    // Dropdown options are rendered identically to choice options.
                                    if (data.payload.options != null)
                                    {
                                        string _ret = "";
                                        string _retSub = "";
                                        foreach (var item in data.payload.options)
                                        {
                                            var str = "- " + item.label.ToString() + "\n";
                                            string val = $"    ketik \"{item.value.ToString()}\"";
                                            _retSub = str + val;
                                            _ret = _ret + (_ret == "" ? _retSub : "\n" + _retSub);
                                        }
                                        if (_ret != "")
                                            await SendMessageText(acc.BotName + ": " + data.payload.text.ToString() + "\n" + _ret, msg.ToId, IdAlias: msg.Data.Name);
                                    }
                                    break;
                                case "text":
                                    if (data.payload.text != null)
                                    {
                                        await SendMessageText(acc.BotName + ": " + data.payload.text.ToString(), msg.ToId, IdAlias: msg.Data.Name);
                                    }
                                    break;
                                default:
                                    Log.Warning("ProcessMessage -> BotpressCloud -> " +  data.type + " not found in case");
                                    break;
                            }
                        }
                    }
                }
                else
                {
                    // When the body is empty, the first attachment marker is used as the message
                    // instead, or null if there are no attachments; dariCRM is true only for
                    // Source "OutboxCRM".
                    ListPsnRbt.Add(
                        new ListRabbit
                        {
                            IdTo = msg.ToId,
                            IdFrom = msg.Detail.ProcessBy.ToString(),
                            IdAgent = (msg.Detail.Note == null) ? "0" : msg.Detail.Note,
                            IdPesan = dataOutbox.Id,
                            Pesan = ((campaignResult.Body == "") ?  ls_file_caption_empty.FirstOrDefault() :  campaignResult.Body),
                            dariCRM = (msg.Source == "OutboxCRM") //  untuk yg pakai blibli seller tidak ada crm , tapi sdh disiapkan jika nanti ada  crm
                        });

                    // Drops the marker just used, so only markers for the remaining attachments
                    // stay in the list.
                    if (ls_file_caption_empty.Count > 0)
                    {
                        ls_file_caption_empty.Remove(ls_file_caption_empty.FirstOrDefault());
                    }

                    // A null body also passes this check; either way Body is cleared afterwards,
                    // so the following check reduces to whether any files exist.
                    if (campaignResult.Body != "")
                    {
                        await SendMessageText(campaignResult.Body, msg.ToId, 0, 0, 0, msg.Data.Name);
                        campaignResult.Body = "";
                    }

                    if (ls_file.Count() > 0 && campaignResult.Body == "")
                    {
                        step = 8;
                        // Only files with an image extension are sent; other attachments are
                        // skipped without any message.
                        foreach (var file in ls_file)
                        {
                            step = 9;
                            if (IsImage(Path.GetExtension(file.Filename)))
                                await SendMessageImage(file.Filename, msg.ToId, msg.ToName, dataOutbox.Id, 0, 0, campaignResult.Note, msg.Data.Name);
                        }
                    }
                }
            }
            catch (Exception ex) 
            {
                // Only the exception message and the stage number are logged; the message is then
                // dropped without retry.
                Log.Error($"ProcessMessage step {step}: {ex.Message}", "Error");
            }

            return;
        }
    }
}
