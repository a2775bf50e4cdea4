/*
 * Plain data types shared by the agent's parts. Account carries one account's settings, including
 * the bot's name, engine, endpoint and login. RsApi reports either a success text or an error.
 * RabbitMsg and ListRabbit hold messages exchanged with the CRM, and IdNama and ObsalinFile are
 * the customers and files that BlibliSellerOutbox queues.
 */
namespace ChatManagerShared
{
    public class Account
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Channel { get; set; }
        /// <summary>
        /// This is an int flag; the bot tests switch it off with 0 and back on with 1 through the
        /// agent's standard input.
        /// </summary>
        public int BotActive { get; set; }
        public string BotName { get; set; }
        public string BotEngine { get; set; }
        public string BotEndpoint { get; set; }
        public string BotChannel { get; set; }
        public string BotUsername { get; set; }
        public string BotPassword { get; set; }
        public string BotOptions { get; set; }
    }

    public class RsApi<T>
    {
        /// <summary>
        /// BotInit sets either IsError with ErrMsg or Output, never both, so callers check IsError
        /// first.
        /// </summary>
        public bool IsError { get; set; }
        public string ErrMsg { get; set; }
        /// <summary>
        /// Output is a string whatever T is.
        /// </summary>
        public string Output { get; set; }
    }

    /// <summary>
    /// One message that the CRM queues for the account.
    /// </summary>
    public class RabbitMsg
    {
        public string Source { get; set; }
        public string UserId { get; set; }
        public string ToId { get; set; }
        public string ToName { get; set; }
        public MsgData Data { get; set; }
        public MsgDetail Detail { get; set; }

        public class MsgData
        {
            public long Id { get; set; }
            public string Name { get; set; }
            public string Body { get; set; }
            public string Attachment { get; set; }
        }

        public class MsgDetail
        {
            public long Id { get; set; }
            public string Body { get; set; }
            public string Note { get; set; }
            public long ProcessBy { get; set; }
        }
    }

    /// <summary>
    /// A CRM message sent to a customer, kept until the store message that answers it arrives.
    /// </summary>
    public class ListRabbit
    {
        public string IdTo { get; set; }
        public string IdFrom { get; set; }
        public string IdAgent { get; set; }
        public long IdPesan { get; set; }
        public string Pesan { get; set; }
        public bool dariCRM { get; set; }
    }

    public class IdNama
    {
        public string Id { get; set; }
        public string Nama { get; set; }

        public IdNama(string id, string nama)
        {
            Id = id;
            Nama = nama;
        }
    }

    public class UploadFile
    {
        public string Filename { get; set; }
        public string OriginalName { get; set; }
    }

    public class ObsalinFile
    {
        public string Filename { get; set; }
        /// <summary>
        /// BlibliSellerOutbox sends each file to every customer of its item, passing Caption along
        /// with Filename.
        /// </summary>
        public string Caption { get; set; }
    }
}
