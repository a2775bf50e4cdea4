using Newtonsoft.Json;

namespace BlibliSellerData
{
    /// <summary>
    /// The account's session file: the seller centre's cookies, the chat's websocket host and the
    /// pacing of the outbox in seconds.
    /// </summary>
    public class BlibliSellerSession
    {
        public string cookies { get; set; }
        public string urlWs { get; set; }
        public int IntervalMin { get; set; }
        public int IntervalMax { get; set; }
    }

    /// <summary>
    /// A data frame of the chat: the path written and the value there.
    /// </summary>
    public class BlibliSellerChatRoomsSessionbRecieve
    {
        public string p { get; set; }
        public BlibliSellerChatRoomsSessiond2Recieve d { get; set; }
    }

    /// <summary>
    /// A chat message, or a store's session node (senderType and the last chat).
    /// </summary>
    public class BlibliSellerChatRoomsSessiond2Recieve
    {
        public string chatId { get; set; }
        public string sender { get; set; }
        public string senderType { get; set; }
        public string type { get; set; }
        public BlibliSellerChatRoomsSessioncreatedTextRecieve text { get; set; }
        public BlibliSellerChatRoomsSessionImageRecieve image { get; set; }
        public BlibliSellerChatRoomsSessionProductsRecieve products { get; set; }
        public BlibliSellerChatRoomsSessionOrdersRecieve orders { get; set; }
        public string stickerPath { get; set; }
        public object reply { get; set; }
        public long? replyId { get; set; }
        public string base64 { get; set; }
        public BlibliSellerChatRoomsSessionChatRecieve chat { get; set; }
    }

    public class BlibliSellerChatRoomsSessioncreatedTextRecieve
    {
        public string body { get; set; }
    }

    public class BlibliSellerChatRoomsSessionImageRecieve
    {
        public string imagePath { get; set; }
    }

    public class BlibliSellerChatRoomsSessionChatRecieve
    {
        public string type { get; set; }
        public BlibliSellerChatRoomsSessioncreatedTextRecieve text { get; set; }
    }

    /// <summary>
    /// Up to three products, each "productId||skuId".
    /// </summary>
    public class BlibliSellerChatRoomsSessionProductsRecieve
    {
        [JsonProperty("0")]
        public string Nol { get; set; }
        [JsonProperty("1")]
        public string Satu { get; set; }
        [JsonProperty("2")]
        public string Dua { get; set; }
    }

    public class BlibliSellerChatRoomsSessionOrdersRecieve
    {
        [JsonProperty("0")]
        public BlibliSellerChatRoomsSessionOrderRecieve Nol { get; set; }
    }

    public class BlibliSellerChatRoomsSessionOrderRecieve
    {
        public string orderId { get; set; }
    }
}
