/*
 * Turns one websocket frame into CRM events. Numeric and unparsable frames are dropped. A token
 * status in d.b.s is reported, and the path in d.b.p decides the rest. The first session
 * notification for this store can be rewritten into that buyer's chat path. A chat path is parsed
 * into a typed message, its sender side is taken from senderType or inferred from an image path,
 * and its type is picked. Customer messages go out through RabbitContact and store messages
 * through RabbitAccount, with products and orders first enriched by GetProductInfo and
 * GetInvoiceInfo. Shared statics steer the work: KontakIdPesanPertama and AkunIdPesanPertama
 * decide how the message body is found, and store messages consume matching ListPsnRbt entries.
 */
using BlibliSellerData;
using ChatManagerShared;
using static ChatManagerShared.ChatM;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using Websocket.Client;

namespace RalneMex
{
    public partial class Program
    {
        /// <summary>
        /// Runs as async void, so the caller cannot await it or observe its failures. The outer try
        /// catches every exception thrown in the body, including those from awaited calls, and logs
        /// it with the current step. The account is only passed through to RabbitContact and
        /// RabbitAccount.
        /// </summary>
        private static async void PesanMasuk(ResponseMessage message, ChatManagerShared.Account account)
        {
            // Progress marker read only by the two catch blocks that log. It moves from 0 up to 20
            // as the handler goes deeper, so a logged number points to the stage that failed. The
            // value 12 is set in three different sticker branches.
            int step = 0;

            try
            {
                // The raw text is kept because it is checked again for isUserOnline and parsed a
                // second time as a JObject when the message must be looked up by key.
                var next_message = message.Text;

                step = 1;

                long j;
                // A frame that is only a whole number, such as "45", parses as a long and is
                // dropped before any JSON work.
                if (long.TryParse(next_message, out j)) return;

                dynamic obj1;
                try
                {
                    // Deserializing to dynamic gives a JSON.NET object tree, so the d.b.s and
                    // d.b.p lookups below are resolved at run time and a missing member reads as
                    // null.
                    obj1 = JsonConvert.DeserializeObject<dynamic>(next_message);
                }
                catch (Exception e)
                {
                    // Text that is not valid JSON is treated like an empty frame: it ends handling
                    // at the null check below, with no log entry.
                    obj1 = null;
                }

                if (obj1 == null) return;
                if (obj1?.d == null) return;
                // Every later step reads from d.b, so a frame without d or d.b has nothing to
                // handle.
                if (obj1?.d?.b == null) return;

                // Either token rejection marks the session expired, publishes a status of ready
                // and expired on the CRM queue, then publishes a session_expired event, and stops.
                // The path is not looked at.
                if (obj1.d.b.s == "expired_token" || obj1.d.b.s == "invalid_token")
                {
                    // IsExpired is a shared static; it is set here and nothing in this handler
                    // clears it.
                    IsExpired = true;

                    var status = new NoboxAgent();
                    status.IsReady = true;
                    status.IsExpired = true;

                    // SendChangeStatus catches its own errors, so a failed publish here still lets
                    // SendSessionExpired run.
                    SendChangeStatus(status);
                    await SendSessionExpired();

                    return;
                }

                // An ok status marks the connection up and reports ready and not expired. It does
                // not return, so the same frame still goes on to the isUserOnline and path checks.
                if (obj1.d.b.s == "ok")
                {
                    IsConnected = true;

                    var status = new NoboxAgent();
                    status.IsReady = true;
                    status.IsExpired = false;

                    SendChangeStatus(status);
                }

                // The match is on the whole raw text, not on one field. Any frame that mentions
                // isUserOnline anywhere is dropped, even after an ok status above was already
                // reported.
                if (next_message.Contains("isUserOnline")) return;

                // d.b.p is read as the path, and the rest of the handler branches on its shape.
                string path = obj1.d.b.p;

                // A frame with no path ends here, after any status it carried has been handled.
                if (string.IsNullOrEmpty(path)) return;

                // Becomes true only when a session notification is rewritten into a chat path
                // below. It then makes the message type come from d.chat.type and the text from
                // d.chat.text.
                bool swap = false;

                step = 2;

                // Session notifications for this store. Example:
                // "sellerChat/storeChatSessions/S1/sessions/C9" with id_store S1 splits into five
                // parts, with the store S1 at index 2 and the id C9 at index 4.
                if (path.Contains(@$"sellerChat/storeChatSessions/{id_store}/sessions/"))
                {
                    try
                    {
                        var split = path.Split("/");

                        // Any other segment count skips the session handling, and the path goes on
                        // to the chat check unchanged.
                        if (split.Length == 5)
                        {
                            var id = split[4];

                            // Awaited before the rewrite, so BlibliSellerChatRooms has finished
                            // with this id before the message itself is processed.
                            await BlibliSellerChatRooms(id);

                            // Only a notification that arrives while KontakIdPesanPertama is still
                            // null is turned into a chat message. Once the marker is non-null,
                            // later notifications are not rewritten, as long as nothing resets it.
                            if (split[2] == id_store && KontakIdPesanPertama == null)
                            {
                                // Only the non-null value matters. It blocks further rewrites, and
                                // while AkunIdPesanPertama is null it causes the generated chatId
                                // at the deserialization below.
                                KontakIdPesanPertama = "sudah ada";
                                swap = true;
                                // Rewrites the path into a chat-room path so the chat check below
                                // accepts it. Example: id C9 and store S1 give
                                // "sellerChat/chatRooms/C9_S1/chats", whose third segment C9_S1
                                // later yields buyer C9.
                                path = $"sellerChat/chatRooms/{id}_{id_store}/chats";
                            }

                            id = null;
                        }

                        split = null;
                    }
                    catch (Exception e)
                    {
                        // A failure, such as one thrown by BlibliSellerChatRooms, is logged with
                        // step 2. The frame then goes on with its path unchanged and swap still
                        // false.
                        Serilog.Log.Error($"PesanMasuk Step {step} Message: {e.Message}");
                    }
                }

                step = 3;

                // Chat messages for this store: the path must contain an underscore, the store id
                // and "/chats", as in "sellerChat/chatRooms/C9_S1/chats".
                if (path.Contains(@$"_{id_store}/chats"))
                {
                    var splitPesan = path.Split("/");
                    // The third segment has the form "buyer_store": C9_S1 gives rcvr_id C9 and
                    // seller_id S1. A third segment without an underscore throws at index 1 and
                    // ends in the outer catch with step 3.
                    var BuyerInfo = splitPesan[2].Split("_");
                    var seller_id = BuyerInfo[1];

                    // rcvr_id is the buyer id used in every log line below and as the fallback key
                    // into d.b.d.
                    var rcvr_id = BuyerInfo[0];

                    if (obj1.d.b == null) return;

                    // Round-trips d.b through JSON text to move it from the dynamic tree into the
                    // typed BlibliSellerChatRoomsSessionbRecieve.
                    string messages = JsonConvert.SerializeObject(obj1.d.b);

                    var pesan = new BlibliSellerChatRoomsSessionbRecieve();

                    try
                    {
                        pesan = JsonConvert.DeserializeObject<BlibliSellerChatRoomsSessionbRecieve>(messages);

                        // While the first-message marker is set and no AkunIdPesanPertama key is
                        // waiting, the message gets a chatId from GenerateRandom. That skips the
                        // keyed lookup below and keeps d as deserialized. It applies to every
                        // later chat message too, until one of the two fields changes.
                        if (pesan.d != null && KontakIdPesanPertama != null && AkunIdPesanPertama == null)
                        {
                            pesan.d.chatId = GenerateRandom();
                        }
                    }
                    catch (Exception e)
                    {
                        // A body that does not fit the typed shape drops the frame, with no log
                        // entry.
                        return;
                    }

                    // With no d there is no message to forward.
                    if (pesan.d == null) return;

                    // With no chatId, the message is looked up by key inside d.b.d of the raw
                    // frame, and that entry replaces d.
                    if (pesan.d.chatId == null)
                    {
                        try
                        {
                            // Parses the raw text again as a JObject, because the typed pesan
                            // cannot be indexed by a key known only at run time.
                            dynamic root_object = JObject.Parse(next_message);
                            var object_d2 = root_object.d.b.d;

                            // A waiting AkunIdPesanPertama is used as the key before the buyer id.
                            // It is used once: it is cleared after a successful conversion.
                            if (AkunIdPesanPertama != null)
                            {
                                // A missing key gives a null token, which serializes to "null" and
                                // deserializes back to null, so pesan.d is left as it was.
                                var object_messagemanyond2 = object_d2[AkunIdPesanPertama];
                                string json_messageond2 = JsonConvert.SerializeObject(object_messagemanyond2);

                                var convert_object_messageond2 = JsonConvert.DeserializeObject<BlibliSellerChatRoomsSessiond2Recieve>(json_messageond2);

                                if (convert_object_messageond2 != null)
                                {
                                    pesan.d = convert_object_messageond2;

                                    // After clearing, the next keyed message falls back to rcvr_id
                                    // as its key.
                                    AkunIdPesanPertama = null;
                                }

                                object_messagemanyond2 = null;
                                json_messageond2 = null;
                                convert_object_messageond2 = null;
                            }
                            else
                            {
                                // Example: with rcvr_id C9, a d.b.d of {"C9": {...}} yields that
                                // inner object as the new d.
                                var object_messagemanyond2 = object_d2[rcvr_id];
                                string json_messageond2 = JsonConvert.SerializeObject(object_messagemanyond2);

                                var convert_object_messageond2 = JsonConvert.DeserializeObject<BlibliSellerChatRoomsSessiond2Recieve>(json_messageond2);

                                if (convert_object_messageond2 != null) pesan.d = convert_object_messageond2;

                                object_messagemanyond2 = null;
                                json_messageond2 = null;
                                convert_object_messageond2 = null;
                            }

                            root_object = null;
                            object_d2 = null;
                        }
                        catch (Exception e)
                        {
                            // Any parse or conversion failure here drops the frame, with no log
                            // entry.
                            return;
                        }
                    }

                    string keterangan = "";

                    try
                    {
                        // senderType decides the side. CUSTOMER goes to RabbitContact, and every
                        // other value, including an empty one, goes to the store branch.
                        keterangan = pesan.d.senderType;
                    }
                    catch (Exception e)
                    {
                        return;
                    }

                    // With no senderType, the side is inferred from an image path. A message
                    // without an image keeps the empty value and is handled as a store message.
                    if (string.IsNullOrEmpty(keterangan))
                    {
                        if (pesan.d?.image != null)
                        {
                            var image = pesan.d?.image.imagePath;
                            // A null imagePath makes this Split throw, which ends in the outer
                            // catch with step 3.
                            var ipa = image.Split("/");

                            // Only a path of exactly nine segments is used. Its last segment is
                            // split on underscores and the second piece is compared with id_store.
                            if (ipa.Length == 9)
                            {
                                var seller2OrBuyer = ipa[8];
                                var pel = seller2OrBuyer.Split("_");

                                if (pel.Length > 1)
                                {
                                    // A second piece that differs from id_store marks the message
                                    // STORE, and an equal one marks it CUSTOMER. Example: with
                                    // id_store S1, a last segment "x_S1" gives CUSTOMER and "x_S2"
                                    // gives STORE. A last segment with no underscore leaves the
                                    // side empty, so it goes to the store branch.
                                    if (pel[1] != id_store)
                                    {
                                        keterangan = "STORE";
                                    }
                                    else
                                    {
                                        keterangan = "CUSTOMER";
                                    }
                                }

                                // Any nine-segment image path sets the type to IMAGE, even when
                                // the side could not be inferred.
                                pesan.d.type = "IMAGE";

                                seller2OrBuyer = null;
                                pel = null;
                            }

                            image = null;
                            ipa = null;
                        }
                    }

                    // pesanTipe is the type every branch below compares against. It is read after
                    // the IMAGE override, so it includes it.
                    var pesanTipe = pesan.d.type;

                    if (swap == true)
                    {
                        // A rewritten session notification carries its content under d.chat. The
                        // type is taken from there and written back into d.type, so the CRM
                        // payload shows it.
                        pesanTipe = pesan.d.chat.type;
                        // Setting p to the rewritten chat-room path makes BuyerId, inside
                        // RabbitContact and RabbitAccount, read the buyer from it.
                        pesan.p = path;
                        pesan.d.type = pesanTipe;

                        string chatText = null;

                        if (pesanTipe == "TEXT")
                        {
                            // Copies d.chat.text into d.text by a JSON round trip, converting it
                            // to the text type whose body the TEXT branches read. Other types get
                            // no copy.
                            chatText = JsonConvert.SerializeObject(pesan.d.chat.text);
                            pesan.d.text = JsonConvert.DeserializeObject<BlibliSellerChatRoomsSessioncreatedTextRecieve>(chatText);
                        }

                        chatText = null;
                    }

                    // Customer messages. The first non-null of image, reply and text picks the
                    // branch, checked in that order, so a message with an image never reaches the
                    // reply or text handling.
                    if (keterangan == "CUSTOMER")
                    {
                        if (pesan.d != null)
                        {
                            step = 5;

                            if (pesan.d.image != null)
                            {
                                // In the image branch only a type of IMAGE is forwarded; any other
                                // type sends nothing.
                                if (!string.IsNullOrEmpty(pesanTipe))
                                {
                                    if (pesanTipe == "IMAGE")
                                    {
                                        var content = pesan.d.image.imagePath;

                                        Serilog.Log.Information($"From: {rcvr_id} | To {getSellerAccountName()} | Image Content: {content}");

                                        // Empty content and refId: for plain messages the CRM gets
                                        // only the typed message itself.
                                        await RabbitContact(pesan, account, "", "", true);

                                        content = null;
                                    }
                                }
                            }
                            else if (pesan.d.reply != null)
                            {
                                // Replies: each known type forwards its content. An empty or
                                // unknown type ends the handler with nothing sent.
                                if (!string.IsNullOrEmpty(pesanTipe))
                                {
                                    if (pesanTipe == "TEXT")
                                    {
                                        step = 7;

                                        // text must be non-null for a TEXT reply; otherwise this
                                        // read throws and the outer catch logs step 7.
                                        var body = pesan.d.text.body;

                                        Serilog.Log.Information($"From: {rcvr_id} | To: {getSellerAccountName()} | Reply From Text With Text: {body}");

                                        await RabbitContact(pesan, account, "", "", true);

                                        body = null;
                                    }
                                    else if (pesanTipe == "IMAGE")
                                    {
                                        step = 8;

                                        // For an IMAGE reply the logged value is d.base64; the
                                        // whole message is still what is forwarded.
                                        var content = pesan.d.base64;

                                        Serilog.Log.Information($"From: {rcvr_id} | To: {getSellerAccountName()} | Reply From Text With Image: {content}");

                                        await RabbitContact(pesan, account, "", "", true);

                                        content = null;
                                    }
                                    else if (pesanTipe == "PRODUCT")
                                    {
                                        step = 9;

                                        // Up to three product slots, Nol, Satu and Dua, are stored
                                        // under the keys 0 to 2. The dictionary always holds three
                                        // values, and some may be null.
                                        var products = new Dictionary<string, string>();
                                        products["0"] = pesan?.d?.products?.Nol;
                                        products["1"] = pesan?.d?.products?.Satu;
                                        products["2"] = pesan?.d?.products?.Dua;

                                        var values = products.Values.ToArray();

                                        Produk produk;

                                        if (values.Length > 0)
                                        {
                                            foreach (var item in values)
                                            {
                                                // An empty slot returns from the whole handler.
                                                // Slots before it were already sent, and slots after
                                                // it are not sent.
                                                if (string.IsNullOrEmpty(item)) return;

                                                // Each slot has the form "productId||skuId".
                                                // Example: "P1||K2" gives product_id P1, sku_id K2
                                                // and the refId "P1_K2" below. A slot without "||"
                                                // throws at index 1 and the outer catch logs it with
                                                // step 9.
                                                var json_Product = item.Split("||");
                                                var product_id = json_Product[0];
                                                var sku_id = json_Product[1];

                                                produk = new Produk();
                                                // Slots are looked up one at a time, so three
                                                // products mean three awaited lookups and three
                                                // separate CRM events, each with its own Produk JSON
                                                // as content.
                                                ProductInfo info = await GetProductInfo(product_id, sku_id);

                                                // When the lookup returns null, an empty Produk is
                                                // what gets sent with this slot's id.
                                                if (info != null)
                                                {
                                                    produk.Id = product_id;
                                                    produk.Name = info?.Data?.Name;
                                                    // The first image's Full value is used; an empty
                                                    // image array or a null Data gives null.
                                                    produk.Image = info?.Data?.Images.Length > 0 ? info.Data.Images[0].Full : null;
                                                    produk.Url = info?.Data?.Url;
                                                    produk.Price = Convert.ToString(info?.Data?.Price?.Offered);
                                                    produk.Stock = info?.Data?.Stock.ToString();
                                                    produk.Notes = info?.Data?.UniqueSellingPoint;
                                                }

                                                Serilog.Log.Information($"From: {rcvr_id} | To: {getSellerAccountName()} | Product: {info?.Data?.Name}");

                                                // refId joins the product and sku ids with an
                                                // underscore, as in "P1_K2".
                                                await RabbitContact(pesan, account, JsonConvert.SerializeObject(produk), $"{product_id}_{sku_id}", true);

                                                json_Product = null;
                                                product_id = null;
                                                sku_id = null;
                                                info = null;
                                            }
                                        }

                                        products = null;
                                        values = null;

                                        produk = null;
                                    }
                                    else if (pesanTipe == "STICKER")
                                    {
                                        step = 12;

                                        var sticker = pesan.d.stickerPath;

                                        Serilog.Log.Information($"From: {rcvr_id} | To: {getSellerAccountName()} | StickerPath: {sticker}");

                                        await RabbitContact(pesan, account, "", "", true);

                                        sticker = null;
                                    }
                                    else if (pesanTipe == "ORDER")
                                    {
                                        var orders = new Dictionary<string, string>();
                                        // Only the first order slot, Nol, is read, so the loop
                                        // below runs once. An empty order id ends the handler with
                                        // nothing sent.
                                        orders["0"] = pesan?.d?.orders?.Nol?.orderId;

                                        var values = orders.Values.ToArray();

                                        foreach (var item in values)
                                        {
                                            if (string.IsNullOrEmpty(item)) return;

                                            // A null invoice sends nothing for this order.
                                            var invoice = await GetInvoiceInfo(item);

                                            List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();

                                            if (invoice != null)
                                            {
                                                int jmlproduk = 0;

                                                // Each line item becomes a dictionary with quantity,
                                                // name, price, image and product URL, where a null
                                                // price or image becomes an empty string. jmlproduk
                                                // adds up the quantities: lines of 2 and 3 give 5.
                                                foreach (var isi_items in invoice.Data.Items)
                                                {
                                                    var itemD = new Dictionary<string, object>();
                                                    itemD.Add("Jumlah", isi_items.Product.Quantity);
                                                    itemD.Add("Nama", isi_items.Product.Name);
                                                    itemD.Add("harga", isi_items.Product.Price ?? "");
                                                    itemD.Add("img", isi_items.Product.Image ?? "");
                                                    // The product URL is built from UrlName and Sku
                                                    // rather than read from the invoice.
                                                    itemD.Add("url", $"https://blibli.com/p/{isi_items.Product.UrlName}/is--{isi_items.Sku}");

                                                    items.Add(itemD);

                                                    jmlproduk += isi_items.Product.Quantity;

                                                    itemD = null;
                                                }

                                                // An invoice with no lines sends nothing, because
                                                // the summary below uses the first line.
                                                if (invoice.Data?.Items.Count > 0)
                                                {
                                                    var gambarD = new Dictionary<string, object>();
                                                    // Only the first line's image is sent, wrapped as a
                                                    // file record whose name and size fields are empty.
                                                    gambarD.Add("Filename", invoice.Data.Items[0].Product.Image ?? "");
                                                    gambarD.Add("OriginalName", "");
                                                    gambarD.Add("FileSize", "");

                                                    var kirim = new Dictionary<string, object>();
                                                    // foto and items are JSON strings nested inside
                                                    // kirim, so they reach the CRM encoded twice once
                                                    // kirim itself is serialized.
                                                    kirim.Add("foto", JsonConvert.SerializeObject(gambarD));
                                                    kirim.Add("items", JsonConvert.SerializeObject(items));
                                                    // Names the first product and counts the rest. Three
                                                    // lines with the first named "Kaos" give "Kaos & 2
                                                    // +"; a single line gives just its name.
                                                    kirim.Add("nama_produk", invoice.Data.Items[0].Product.Name + (invoice.Data?.Items.Count > 1 ? " & " + (invoice.Data?.Items.Count - 1) + " +" : ""));
                                                    kirim.Add("id_pesanan", invoice.Data?.Id);
                                                    kirim.Add("total_harga", invoice.Data?.Payment.TotalAmount ?? "");
                                                    // The shipping discount is sent with its minus signs
                                                    // removed: "-5000" becomes "5000".
                                                    kirim.Add("diskon", invoice.Data?.Payment?.ShippingDiscount.Replace("-", ""));
                                                    kirim.Add("pajak", invoice.Data?.Payment?.OriginalPlatformFee);
                                                    kirim.Add("ongkir", invoice.Data?.Payment?.OriginalTotalShippingCostAmount);
                                                    kirim.Add("jumlah_produk", jmlproduk);
                                                    // A status of "X" is sent as "canceled"; any other
                                                    // status passes through unchanged.
                                                    kirim.Add("status_order", invoice.Data?.Status == "X" ? "canceled" : invoice.Data?.Status);
                                                    kirim.Add("mata_uang", "Rp ");
                                                    kirim.Add("url_invoice", $"https://www.blibli.com/member/order/retail/{invoice.Data?.Id}");

                                                    Serilog.Log.Information($"From: {rcvr_id} | To: {getSellerAccountName()} | Order: {invoice?.Data?.Id}");

                                                    // The whole summary is the content and the invoice
                                                    // id is the refId, or an empty refId when the id is
                                                    // null.
                                                    await RabbitContact(pesan, account, JsonConvert.SerializeObject(kirim), invoice.Data?.Id ?? "", true);

                                                    gambarD = null;
                                                    kirim = null;
                                                }
                                            }

                                            invoice = null;
                                            items = null;
                                        }

                                        orders = null;
                                        values = null;
                                    }
                                    else return;
                                }
                                else return;
                            }
                            else if (pesan.d.text != null)
                            {
                                // Customer text-branch messages: TEXT, PRODUCT, STICKER and ORDER
                                // are forwarded as in the reply branch. There is no IMAGE case
                                // here, and other types send nothing.
                                if (!string.IsNullOrEmpty(pesanTipe))
                                {
                                    if (pesanTipe == "TEXT")
                                    {
                                        step = 10;

                                        // The body is only logged here. RabbitContact reads it
                                        // again from pesan to hand it to the Inbox when Bot2 is
                                        // set.
                                        var content = pesan.d.text.body;

                                        Serilog.Log.Information($"From: {rcvr_id} | To: {getSellerAccountName()} | Text: {content}");

                                        await RabbitContact(pesan, account, "", "", true);

                                        content = null;
                                    }
                                    else if (pesanTipe == "PRODUCT")
                                    {
                                        step = 11;

                                        // Same slot handling as in the reply branch: three slots,
                                        // one lookup and one event per slot, and an empty slot
                                        // ends the handler.
                                        var products = new Dictionary<string, string>();
                                        products["0"] = pesan?.d?.products?.Nol;
                                        products["1"] = pesan?.d?.products?.Satu;
                                        products["2"] = pesan?.d?.products?.Dua;

                                        var values = products.Values.ToArray();

                                        Produk produk;

                                        if (values.Length > 0)
                                        {
                                            foreach (var item in values)
                                            {
                                                if (string.IsNullOrEmpty(item)) return;

                                                // A slot without "||" throws at index 1 and is
                                                // logged by the outer catch with step 11.
                                                var json_Product = item.Split("||");
                                                var product_id = json_Product[0];
                                                var sku_id = json_Product[1];

                                                produk = new Produk();
                                                // The returned info fills the Produk; its Name is
                                                // also logged below, or an empty name when the
                                                // lookup returned null.
                                                ProductInfo info = await GetProductInfo(product_id, sku_id);

                                                if (info != null)
                                                {
                                                    produk.Id = product_id;
                                                    produk.Name = info?.Data?.Name;
                                                    produk.Image = info?.Data?.Images.Length > 0 ? info.Data.Images[0].Full : null;
                                                    produk.Url = info?.Data?.Url;
                                                    produk.Price = Convert.ToString(info?.Data?.Price?.Offered);
                                                    produk.Stock = info?.Data?.Stock.ToString();
                                                    produk.Notes = info?.Data?.UniqueSellingPoint;
                                                }

                                                Serilog.Log.Information($"From: {rcvr_id} | To: {getSellerAccountName()} | Product: {info?.Data?.Name}");

                                                // Each slot gets its own CRM event; the shared pesan
                                                // is unchanged between slots on the customer side.
                                                await RabbitContact(pesan, account, JsonConvert.SerializeObject(produk), $"{product_id}_{sku_id}", true);

                                                json_Product = null;
                                                product_id = null;
                                                sku_id = null;
                                                info = null;
                                            }
                                        }

                                        products = null;
                                        values = null;

                                        produk = null;
                                    }
                                    else if (pesanTipe == "STICKER")
                                    {
                                        step = 12;

                                        // Only the sticker path is logged; the CRM event carries
                                        // the whole message.
                                        var sticker = pesan.d.stickerPath;

                                        Serilog.Log.Information($"From: {rcvr_id} | To: {getSellerAccountName()} | StickerPath: {sticker}");

                                        await RabbitContact(pesan, account, "", "", true);

                                        sticker = null;
                                    }
                                    else if (pesanTipe == "ORDER")
                                    {
                                        var orders = new Dictionary<string, string>();
                                        // As in the reply branch, only the Nol order is read and
                                        // an empty id ends the handler.
                                        orders["0"] = pesan?.d?.orders?.Nol?.orderId;

                                        var values = orders.Values.ToArray();

                                        foreach (var item in values)
                                        {
                                            if (string.IsNullOrEmpty(item)) return;

                                            var invoice = await GetInvoiceInfo(item);

                                            List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();

                                            if (invoice != null)
                                            {
                                                int jmlproduk = 0;

                                                // Builds the same line list and quantity total as
                                                // the reply branch; for example, one line with
                                                // quantity 4 gives jmlproduk 4.
                                                foreach (var isi_items in invoice.Data.Items)
                                                {
                                                    var itemD = new Dictionary<string, object>();
                                                    itemD.Add("Jumlah", isi_items.Product.Quantity);
                                                    itemD.Add("Nama", isi_items.Product.Name);
                                                    itemD.Add("harga", isi_items.Product.Price ?? "");
                                                    itemD.Add("img", isi_items.Product.Image ?? "");
                                                    itemD.Add("url", $"https://blibli.com/p/{isi_items.Product.UrlName}/is--{isi_items.Sku}");

                                                    items.Add(itemD);

                                                    jmlproduk += isi_items.Product.Quantity;

                                                    itemD = null;
                                                }

                                                if (invoice.Data?.Items.Count > 0)
                                                {
                                                    var gambarD = new Dictionary<string, object>();
                                                    gambarD.Add("Filename", invoice.Data.Items[0].Product.Image ?? "");
                                                    gambarD.Add("OriginalName", "");
                                                    gambarD.Add("FileSize", "");

                                                    var kirim = new Dictionary<string, object>();
                                                    kirim.Add("foto", JsonConvert.SerializeObject(gambarD));
                                                    kirim.Add("items", JsonConvert.SerializeObject(items));
                                                    // Same naming rule as above: two lines give the
                                                    // first name followed by " & 1 +".
                                                    kirim.Add("nama_produk", invoice.Data.Items[0].Product.Name + (invoice.Data?.Items.Count > 1 ? " & " + (invoice.Data?.Items.Count - 1) + " +" : ""));
                                                    kirim.Add("id_pesanan", invoice.Data?.Id);
                                                    kirim.Add("total_harga", invoice.Data?.Payment.TotalAmount ?? "");
                                                    kirim.Add("diskon", invoice.Data?.Payment?.ShippingDiscount.Replace("-", ""));
                                                    kirim.Add("pajak", invoice.Data?.Payment?.OriginalPlatformFee);
                                                    kirim.Add("ongkir", invoice.Data?.Payment?.OriginalTotalShippingCostAmount);
                                                    kirim.Add("jumlah_produk", jmlproduk);
                                                    kirim.Add("status_order", invoice.Data?.Status == "X" ? "canceled" : invoice.Data?.Status);
                                                    kirim.Add("mata_uang", "Rp ");
                                                    kirim.Add("url_invoice", $"https://www.blibli.com/member/order/retail/{invoice.Data?.Id}");

                                                    Serilog.Log.Information($"From: {rcvr_id} | To: {getSellerAccountName()} | Order: {invoice?.Data?.Id}");

                                                    // The order summary is sent with the invoice id as
                                                    // refId.
                                                    await RabbitContact(pesan, account, JsonConvert.SerializeObject(kirim), invoice.Data?.Id ?? "", true);

                                                    gambarD = null;
                                                    kirim = null;
                                                }
                                            }

                                            invoice = null;
                                            items = null;
                                        }

                                        orders = null;
                                        values = null;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Store-side messages, which include every message whose side stayed empty
                        // or is anything other than CUSTOMER. Each goes out through RabbitAccount.
                        // Where possible it is paired with a pending CRM message from ListPsnRbt
                        // whose IdPesan equals d.replyId.
                        if (pesan.d != null)
                        {
                            step = 13;

                            // Any message with an image is forwarded here whatever its type,
                            // unlike the customer side, which needs IMAGE.
                            if (pesan.d.image != null)
                            {
                                var image = pesan.d.image.imagePath;

                                step = 14;

                                Serilog.Log.Information($"From: {getSellerAccountName()} | To: {rcvr_id} | Image Content: {image}");

                                // A match passes that CRM message's agent, id and dariCRM flag and
                                // is then removed, so each pending entry pairs with at most one
                                // send. No match sends agent "0", id 0 and false.
                                var listChat = ListPsnRbt.FirstOrDefault(v => v.IdPesan == pesan.d.replyId);

                                if (listChat != null)
                                {
                                    await RabbitAccount(pesan, account, "", listChat.IdAgent, listChat.IdPesan, listChat.dariCRM, "", true);

                                    ListPsnRbt.Remove(listChat);
                                }
                                else
                                {
                                    await RabbitAccount(pesan, account, "", "0", 0, false, "", true);
                                }

                                image = null;
                                listChat = null;
                            }
                            else if (pesan.d.reply != null)
                            {
                                // Store replies are dispatched by type as on the customer side,
                                // but each send is paired through ListPsnRbt.
                                if (!string.IsNullOrEmpty(pesanTipe))
                                {
                                    if (pesanTipe == "TEXT")
                                    {
                                        step = 15;

                                        // text must be non-null for a TEXT reply; otherwise this
                                        // read throws and the outer catch logs step 15.
                                        var body = pesan.d.text.body;

                                        Serilog.Log.Information($"From: {getSellerAccountName()} | To: {rcvr_id} | Reply From Text With Text: {body}");

                                        var listChat = ListPsnRbt.FirstOrDefault(v => v.IdPesan == pesan.d.replyId);

                                        if (listChat != null)
                                        {
                                            await RabbitAccount(pesan, account, "", listChat.IdAgent, listChat.IdPesan, listChat.dariCRM, "", true);

                                            ListPsnRbt.Remove(listChat);
                                        }
                                        else
                                        {
                                            await RabbitAccount(pesan, account, "", "0", 0, false, "", true);
                                        }

                                        body = null;
                                        listChat = null;
                                    }
                                    else if (pesanTipe == "IMAGE")
                                    {
                                        step = 16;

                                        // For an IMAGE reply only d.base64 is logged; the CRM
                                        // event carries the whole message.
                                        var content = pesan.d.base64;

                                        Serilog.Log.Information($"From: {getSellerAccountName()} | To: {rcvr_id} | Reply From Text With Image: {content}");

                                        // Paired the same way as the image branch: the match is
                                        // consumed, or the defaults are sent.
                                        var listChat = ListPsnRbt.FirstOrDefault(v => v.IdPesan == pesan.d.replyId);

                                        if (listChat != null)
                                        {
                                            await RabbitAccount(pesan, account, "", listChat.IdAgent, listChat.IdPesan, listChat.dariCRM, "", true);

                                            ListPsnRbt.Remove(listChat);
                                        }
                                        else
                                        {
                                            await RabbitAccount(pesan, account, "", "0", 0, false, "", true);
                                        }

                                        content = null;
                                        listChat = null;
                                    }
                                    else if (pesanTipe == "PRODUCT")
                                    {
                                        step = 17;

                                        // Same slot format and empty-slot return as on the
                                        // customer side, but the pending CRM message is looked up
                                        // again for each slot.
                                        var products = new Dictionary<string, string>();
                                        products["0"] = pesan?.d?.products?.Nol;
                                        products["1"] = pesan?.d?.products?.Satu;
                                        products["2"] = pesan?.d?.products?.Dua;

                                        var values = products.Values.ToArray();

                                        Produk produk;

                                        if (values.Length > 0)
                                        {
                                            foreach (var item in values)
                                            {
                                                if (string.IsNullOrEmpty(item)) return;

                                                // A slot without "||" throws at index 1 and the
                                                // outer catch logs it with step 17.
                                                var json_Product = item.Split("||");
                                                var product_id = json_Product[0];
                                                var sku_id = json_Product[1];

                                                produk = new Produk();
                                                ProductInfo info = await GetProductInfo(product_id, sku_id);

                                                if (info != null)
                                                {
                                                    produk.Id = product_id;
                                                    produk.Name = info?.Data?.Name;
                                                    produk.Image = info?.Data?.Images.Length > 0 ? info.Data.Images[0].Full : null;
                                                    produk.Url = info?.Data?.Url;
                                                    produk.Price = Convert.ToString(info?.Data?.Price?.Offered);
                                                    produk.Stock = info?.Data?.Stock.ToString();
                                                    produk.Notes = info?.Data?.UniqueSellingPoint;
                                                }

                                                Serilog.Log.Information($"From: {getSellerAccountName()} | To: {rcvr_id} | Product: {info?.Data?.Name}");

                                                // Looked up per slot, after the product lookup, so
                                                // the match reflects any removal made for an earlier
                                                // slot.
                                                var listChat = ListPsnRbt.FirstOrDefault(v => v.IdPesan == pesan.d.replyId);

                                                if (listChat != null)
                                                {
                                                    // Sends the product first. Any text body that came
                                                    // with it follows as a separate TEXT event carrying
                                                    // the same agent data.
                                                    await RabbitAccount(pesan, account, JsonConvert.SerializeObject(produk), listChat.IdAgent, listChat.IdPesan, listChat.dariCRM, $"{product_id}_{sku_id}", true);

                                                    var msg = pesan?.d?.text?.body;

                                                    if (!string.IsNullOrEmpty(msg))
                                                    {
                                                        // This changes pesan itself for the TEXT send.
                                                        // The products and type are put back and the body
                                                        // cleared after it, so later slots still go out as
                                                        // products and the text goes out once.
                                                        var produkSlot = pesan.d.products;
                                                        pesan.d.products = null;
                                                        pesan.d.type = "TEXT";
                                                        await RabbitAccount(pesan, account, "", listChat.IdAgent, listChat.IdPesan, listChat.dariCRM, "", true);
                                                        pesan.d.products = produkSlot;
                                                        pesan.d.type = pesanTipe;
                                                        pesan.d.text.body = null;
                                                    }

                                                    // Removed only after both sends, so the TEXT event
                                                    // still carries the matched agent data.
                                                    ListPsnRbt.Remove(listChat);
                                                }
                                                else
                                                {
                                                    // Unpaired: the same product and text sends, with
                                                    // agent "0", id 0 and false.
                                                    await RabbitAccount(pesan, account, JsonConvert.SerializeObject(produk), "0", 0, false, $"{product_id}_{sku_id}", true);

                                                    var msg = pesan?.d?.text?.body;

                                                    if (!string.IsNullOrEmpty(msg))
                                                    {
                                                        var produkSlot = pesan.d.products;
                                                        pesan.d.products = null;
                                                        pesan.d.type = "TEXT";
                                                        await RabbitAccount(pesan, account, "", "0", 0, false, "", true);
                                                        pesan.d.products = produkSlot;
                                                        pesan.d.type = pesanTipe;
                                                        pesan.d.text.body = null;
                                                    }
                                                }

                                                json_Product = null;
                                                product_id = null;
                                                sku_id = null;
                                                info = null;
                                                listChat = null;
                                            }
                                        }

                                        products = null;
                                        values = null;

                                        produk = null;
                                    }
                                    else if (pesanTipe == "STICKER")
                                    {
                                        step = 12;

                                        var sticker = pesan.d.stickerPath;

                                        Serilog.Log.Information($"From: {getSellerAccountName()} | To: {rcvr_id} | StickerPath: {sticker}");

                                        // This sticker send does not look up ListPsnRbt, so it
                                        // always goes out unpaired with agent "0", id 0 and false.
                                        await RabbitAccount(pesan, account, "", "0", 0, false, "", true);

                                        sticker = null;
                                    }
                                    else if (pesanTipe == "ORDER")
                                    {
                                        var orders = new Dictionary<string, string>();
                                        // Only the Nol order is read, so the loop runs once; an
                                        // empty id ends the handler.
                                        orders["0"] = pesan?.d?.orders?.Nol?.orderId;

                                        var values = orders.Values.ToArray();

                                        foreach (var item in values)
                                        {
                                            if (string.IsNullOrEmpty(item)) return;

                                            // A null invoice or an invoice without lines sends
                                            // nothing, and no ListPsnRbt entry is consumed.
                                            var invoice = await GetInvoiceInfo(item);

                                            List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();

                                            if (invoice != null)
                                            {
                                                int jmlproduk = 0;

                                                foreach (var isi_items in invoice.Data.Items)
                                                {
                                                    var itemD = new Dictionary<string, object>();
                                                    itemD.Add("Jumlah", isi_items.Product.Quantity);
                                                    itemD.Add("Nama", isi_items.Product.Name);
                                                    itemD.Add("harga", isi_items.Product.Price ?? "");
                                                    itemD.Add("img", isi_items.Product.Image ?? "");
                                                    itemD.Add("url", $"https://blibli.com/p/{isi_items.Product.UrlName}/is--{isi_items.Sku}");

                                                    items.Add(itemD);

                                                    jmlproduk += isi_items.Product.Quantity;

                                                    itemD = null;
                                                }

                                                if (invoice.Data?.Items.Count > 0)
                                                {
                                                    var gambarD = new Dictionary<string, object>();
                                                    gambarD.Add("Filename", invoice.Data.Items[0].Product.Image ?? "");
                                                    gambarD.Add("OriginalName", "");
                                                    gambarD.Add("FileSize", "");

                                                    var kirim = new Dictionary<string, object>();
                                                    kirim.Add("foto", JsonConvert.SerializeObject(gambarD));
                                                    kirim.Add("items", JsonConvert.SerializeObject(items));
                                                    kirim.Add("nama_produk", invoice.Data.Items[0].Product.Name + (invoice.Data?.Items.Count > 1 ? " & " + (invoice.Data?.Items.Count - 1) + " +" : ""));
                                                    kirim.Add("id_pesanan", invoice.Data?.Id);
                                                    kirim.Add("total_harga", invoice.Data?.Payment.TotalAmount ?? "");
                                                    kirim.Add("diskon", invoice.Data?.Payment?.ShippingDiscount.Replace("-", ""));
                                                    kirim.Add("pajak", invoice.Data?.Payment?.OriginalPlatformFee);
                                                    kirim.Add("ongkir", invoice.Data?.Payment?.OriginalTotalShippingCostAmount);
                                                    kirim.Add("jumlah_produk", jmlproduk);
                                                    kirim.Add("status_order", invoice.Data?.Status == "X" ? "canceled" : invoice.Data?.Status);
                                                    kirim.Add("mata_uang", "Rp ");
                                                    kirim.Add("url_invoice", $"https://www.blibli.com/member/order/retail/{invoice.Data?.Id}");

                                                    Serilog.Log.Information($"From: {getSellerAccountName()} | To: {rcvr_id} | Order (Invoice): {invoice?.Data?.Id}");

                                                    // Looked up only after the summary is built, so a
                                                    // pending entry is consumed only when an order event
                                                    // is actually sent.
                                                    var listChat = ListPsnRbt.FirstOrDefault(v => v.IdPesan == pesan.d.replyId);

                                                    if (listChat != null)
                                                    {
                                                        // Sends the order summary, then any text body as a
                                                        // TEXT event. orders is cleared for that send and
                                                        // not put back; the single-slot loop ends after it.
                                                        await RabbitAccount(pesan, account, JsonConvert.SerializeObject(kirim), listChat.IdAgent, listChat.IdPesan, listChat.dariCRM, invoice.Data?.Id ?? "", true);

                                                        var msg = pesan?.d?.text?.body;

                                                        if (!string.IsNullOrEmpty(msg))
                                                        {
                                                            pesan.d.orders = null;
                                                            pesan.d.type = "TEXT";
                                                            await RabbitAccount(pesan, account, "", listChat.IdAgent, listChat.IdPesan, listChat.dariCRM, "", true);
                                                        }

                                                        // Removed after both sends, so the text event also
                                                        // carries the matched agent data.
                                                        ListPsnRbt.Remove(listChat);
                                                    }
                                                    else
                                                    {
                                                        // Unpaired: the order summary, and any text, go out
                                                        // with agent "0", id 0 and false.
                                                        await RabbitAccount(pesan, account, JsonConvert.SerializeObject(kirim), "0", 0, false, invoice.Data?.Id ?? "", true);

                                                        var msg = pesan?.d?.text?.body;

                                                        if (!string.IsNullOrEmpty(msg))
                                                        {
                                                            pesan.d.orders = null;
                                                            pesan.d.type = "TEXT";
                                                            await RabbitAccount(pesan, account, "", "0", 0, false, "", true);
                                                        }
                                                    }

                                                    gambarD = null;
                                                    kirim = null;

                                                    listChat = null;
                                                }
                                            }

                                            invoice = null;
                                            items = null;
                                        }

                                        orders = null;
                                        values = null;
                                    }
                                }
                            }
                            else if (pesan.d.text != null)
                            {
                                // Store text-branch messages: TEXT, PRODUCT, STICKER and ORDER,
                                // each paired through ListPsnRbt. Other types send nothing.
                                if (!string.IsNullOrEmpty(pesanTipe))
                                {
                                    if (pesanTipe == "TEXT")
                                    {
                                        step = 18;

                                        // A TEXT message here has a non-null text, checked by the
                                        // branch above, so reading body cannot fail.
                                        var content = pesan.d.text.body;

                                        Serilog.Log.Information($"From: {getSellerAccountName()} | To: {rcvr_id} | Text: {content}");

                                        // A matching pending CRM message gives this text its agent
                                        // data and is consumed; otherwise the defaults are sent.
                                        var listChat = ListPsnRbt.FirstOrDefault(v => v.IdPesan == pesan.d.replyId);

                                        if (listChat != null)
                                        {
                                            await RabbitAccount(pesan, account, "", listChat.IdAgent, listChat.IdPesan, listChat.dariCRM, "", true);

                                            ListPsnRbt.Remove(listChat);
                                        }
                                        else
                                        {
                                            await RabbitAccount(pesan, account, "", "0", 0, false, "", true);
                                        }

                                        content = null;
                                        listChat = null;
                                    }
                                    else if (pesanTipe == "PRODUCT")
                                    {
                                        step = 19;

                                        var products = new Dictionary<string, string>();
                                        products["0"] = pesan?.d?.products?.Nol;
                                        products["1"] = pesan?.d?.products?.Satu;
                                        products["2"] = pesan?.d?.products?.Dua;

                                        var values = products.Values.ToArray();

                                        Produk produk;

                                        if (values.Length > 0)
                                        {
                                            foreach (var item in values)
                                            {
                                                if (string.IsNullOrEmpty(item)) return;

                                                // A slot without "||" throws at index 1 and the
                                                // outer catch logs it with step 19.
                                                var json_Product = item.Split("||");
                                                var product_id = json_Product[0];
                                                var sku_id = json_Product[1];

                                                produk = new Produk();
                                                ProductInfo info = await GetProductInfo(product_id, sku_id);

                                                if (info != null)
                                                {
                                                    produk.Id = product_id;
                                                    produk.Name = info?.Data?.Name;
                                                    produk.Image = info?.Data?.Images.Length > 0 ? info.Data.Images[0].Full : null;
                                                    produk.Url = info?.Data?.Url;
                                                    produk.Price = Convert.ToString(info?.Data?.Price?.Offered);
                                                    produk.Stock = info?.Data?.Stock.ToString();
                                                    produk.Notes = info?.Data?.UniqueSellingPoint;
                                                }

                                                Serilog.Log.Information($"From: {getSellerAccountName()} | To: {rcvr_id} | Product: {info?.Data?.Name}");

                                                // Looked up again for each slot, as on the reply
                                                // side.
                                                var listChat = ListPsnRbt.FirstOrDefault(v => v.IdPesan == pesan.d.replyId);

                                                if (listChat != null)
                                                {
                                                    // Product first, then any accompanying text as its
                                                    // own TEXT event with the same agent data.
                                                    await RabbitAccount(pesan, account, JsonConvert.SerializeObject(produk), listChat.IdAgent, listChat.IdPesan, listChat.dariCRM, $"{product_id}_{sku_id}", true);

                                                    var msg = pesan?.d?.text?.body;

                                                    if (!string.IsNullOrEmpty(msg))
                                                    {
                                                        var produkSlot = pesan.d.products;
                                                        pesan.d.products = null;
                                                        pesan.d.type = "TEXT";

                                                        // This TEXT send sees pesan with products null and
                                                        // type TEXT; both are restored right after, and the
                                                        // body is cleared.
                                                        await RabbitAccount(pesan, account, "", listChat.IdAgent, listChat.IdPesan, listChat.dariCRM, "", true);
                                                        pesan.d.products = produkSlot;
                                                        pesan.d.type = pesanTipe;
                                                        pesan.d.text.body = null;
                                                    }

                                                    ListPsnRbt.Remove(listChat);
                                                }
                                                else
                                                {
                                                    // Unpaired product send with agent "0", id 0 and
                                                    // false, followed by any text in the same way.
                                                    await RabbitAccount(pesan, account, JsonConvert.SerializeObject(produk), "0", 0, false, $"{product_id}_{sku_id}", true);

                                                    var msg = pesan?.d?.text?.body;

                                                    if (!string.IsNullOrEmpty(msg))
                                                    {
                                                        var produkSlot = pesan.d.products;
                                                        pesan.d.products = null;
                                                        pesan.d.type = "TEXT";

                                                        await RabbitAccount(pesan, account, "", "0", 0, false, "", true);
                                                        pesan.d.products = produkSlot;
                                                        pesan.d.type = pesanTipe;
                                                        pesan.d.text.body = null;
                                                    }
                                                }

                                                json_Product = null;
                                                product_id = null;
                                                sku_id = null;
                                                info = null;
                                                listChat = null;
                                            }
                                        }

                                        products = null;
                                        values = null;

                                        produk = null;
                                    }
                                    else if (pesanTipe == "STICKER")
                                    {
                                        step = 20;

                                        var sticker = pesan.d.stickerPath;

                                        Serilog.Log.Information($"From: {getSellerAccountName()} | To: {rcvr_id} | StickerPath: {sticker}");

                                        // Unlike the sticker reply above, this sticker is paired
                                        // through ListPsnRbt.
                                        var listChat = ListPsnRbt.FirstOrDefault(v => v.IdPesan == pesan.d.replyId);

                                        if (listChat != null)
                                        {
                                            await RabbitAccount(pesan, account, "", listChat.IdAgent, listChat.IdPesan, listChat.dariCRM, "", true);

                                            ListPsnRbt.Remove(listChat);
                                        }
                                        else
                                        {
                                            await RabbitAccount(pesan, account, "", "0", 0, false, "", true);
                                        }

                                        sticker = null;
                                        listChat = null;
                                    }
                                    else if (pesanTipe == "ORDER")
                                    {
                                        var orders = new Dictionary<string, string>();
                                        // Only the Nol order is read; an empty order id ends the
                                        // handler with nothing sent.
                                        orders["0"] = pesan?.d?.orders?.Nol?.orderId;

                                        var values = orders.Values.ToArray();

                                        foreach (var item in values)
                                        {
                                            if (string.IsNullOrEmpty(item)) return;

                                            var invoice = await GetInvoiceInfo(item);

                                            List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();

                                            if (invoice != null)
                                            {
                                                int jmlproduk = 0;

                                                foreach (var isi_items in invoice.Data.Items)
                                                {
                                                    var itemD = new Dictionary<string, object>();
                                                    itemD.Add("Jumlah", isi_items.Product.Quantity);
                                                    itemD.Add("Nama", isi_items.Product.Name);
                                                    itemD.Add("harga", isi_items.Product.Price ?? "");
                                                    itemD.Add("img", isi_items.Product.Image ?? "");
                                                    itemD.Add("url", $"https://blibli.com/p/{isi_items.Product.UrlName}/is--{isi_items.Sku}");

                                                    items.Add(itemD);

                                                    jmlproduk += isi_items.Product.Quantity;

                                                    itemD = null;
                                                }

                                                if (invoice.Data?.Items.Count > 0)
                                                {
                                                    var gambarD = new Dictionary<string, object>();
                                                    gambarD.Add("Filename", invoice.Data.Items[0].Product.Image ?? "");
                                                    gambarD.Add("OriginalName", "");
                                                    gambarD.Add("FileSize", "");

                                                    var kirim = new Dictionary<string, object>();
                                                    kirim.Add("foto", JsonConvert.SerializeObject(gambarD));
                                                    kirim.Add("items", JsonConvert.SerializeObject(items));
                                                    // Same naming rule: the first product's name, plus "
                                                    // & N +" when N more lines follow.
                                                    kirim.Add("nama_produk", invoice.Data.Items[0].Product.Name + (invoice.Data?.Items.Count > 1 ? " & " + (invoice.Data?.Items.Count - 1) + " +" : ""));
                                                    kirim.Add("id_pesanan", invoice.Data?.Id);
                                                    kirim.Add("total_harga", invoice.Data?.Payment.TotalAmount ?? "");
                                                    kirim.Add("diskon", invoice.Data?.Payment?.ShippingDiscount.Replace("-", ""));
                                                    kirim.Add("pajak", invoice.Data?.Payment?.OriginalPlatformFee);
                                                    kirim.Add("ongkir", invoice.Data?.Payment?.OriginalTotalShippingCostAmount);
                                                    kirim.Add("jumlah_produk", jmlproduk);
                                                    kirim.Add("status_order", invoice.Data?.Status == "X" ? "canceled" : invoice.Data?.Status);
                                                    kirim.Add("mata_uang", "Rp ");
                                                    kirim.Add("url_invoice", $"https://www.blibli.com/member/order/retail/{invoice.Data?.Id}");

                                                    Serilog.Log.Information($"From: {getSellerAccountName()} | To: {rcvr_id} | Order (Invoice): {invoice?.Data?.Id}");

                                                    // Looked up after the summary is built, so no entry
                                                    // is consumed for an order that sends nothing.
                                                    var listChat = ListPsnRbt.FirstOrDefault(v => v.IdPesan == pesan.d.replyId);

                                                    if (listChat != null)
                                                    {
                                                        // Sends the summary, then any text as a TEXT event
                                                        // with orders cleared; orders is not restored
                                                        // because the loop has only one slot.
                                                        await RabbitAccount(pesan, account, JsonConvert.SerializeObject(kirim), listChat.IdAgent, listChat.IdPesan, listChat.dariCRM, invoice.Data?.Id ?? "", true);

                                                        var msg = pesan?.d?.text?.body;

                                                        if (!string.IsNullOrEmpty(msg))
                                                        {
                                                            pesan.d.orders = null;
                                                            pesan.d.type = "TEXT";
                                                            await RabbitAccount(pesan, account, "", listChat.IdAgent, listChat.IdPesan, listChat.dariCRM, "", true);
                                                        }

                                                        ListPsnRbt.Remove(listChat);
                                                    }
                                                    else
                                                    {
                                                        // Unpaired: summary and optional text with agent
                                                        // "0", id 0 and false.
                                                        await RabbitAccount(pesan, account, JsonConvert.SerializeObject(kirim), "0", 0, false, invoice.Data?.Id ?? "", true);

                                                        var msg = pesan?.d?.text?.body;

                                                        if (!string.IsNullOrEmpty(msg))
                                                        {
                                                            pesan.d.orders = null;
                                                            pesan.d.type = "TEXT";
                                                            await RabbitAccount(pesan, account, "", "0", 0, false, "", true);
                                                        }
                                                    }

                                                    gambarD = null;
                                                    kirim = null;

                                                    listChat = null;
                                                }
                                            }

                                            invoice = null;
                                            items = null;
                                        }

                                        orders = null;
                                        values = null;
                                    }
                                }
                            }
                        }
                    }

                    splitPesan = null;
                    BuyerInfo = null;
                    seller_id = null;
                    messages = null;
                    keterangan = null;
                    pesanTipe = null;
                }

                path = null;
                next_message = null;
                obj1 = null;
            }
            catch (Exception e)
            {
                // Example: an exception in a product lookup on the customer reply path is logged
                // as step 9. The frame is then abandoned, and events already published for it stay
                // published.
                Serilog.Log.Error($"PesanMasuk Step {step} Message: {e.Message}");
            }
        }
    }
}
