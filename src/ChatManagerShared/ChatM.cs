using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;

namespace ChatManagerShared
{
    /// <summary>
    /// Shared state of the agent: the settings file beside the program (Cfg, the current user, the
    /// accounts and the session folder) and the logger that each Start makes.
    /// </summary>
    public static class ChatM
    {
        public static Config Cfg { get; set; }
        public static User CurrentUser { get; set; }
        public static List<Account> Accounts { get; set; }
        public static string PathSessions { get; set; }

        static ChatM()
        {
            var settings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")));
            Cfg = settings.Cfg;
            CurrentUser = settings.CurrentUser;
            Accounts = settings.Accounts;
            PathSessions = Path.Combine(AppContext.BaseDirectory, settings.PathSessions);
        }

        /// <summary>
        /// A logger to the console and to one file a day per channel and account. The file is
        /// shared, since every Start makes a new logger on the same file.
        /// </summary>
        public static ILogger GetSerilogsAgent(string channel, string name)
        {
            return new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.Console()
                .WriteTo.File(Path.Combine(AppContext.BaseDirectory, "logs", $"{channel}-{name}-.log"), rollingInterval: RollingInterval.Day, shared: true)
                .CreateLogger();
        }

        public class Settings
        {
            public Config Cfg { get; set; }
            public User CurrentUser { get; set; }
            public List<Account> Accounts { get; set; }
            public string PathSessions { get; set; }
        }

        public class Config
        {
            public string BaseUrl { get; set; }
            public string SellerApiUrl { get; set; }
            public string RabbitHost { get; set; }
            public int RabbitPort { get; set; }
            public string RabbitUser { get; set; }
            public string RabbitPassword { get; set; }
            public string RabbitQueuePrefix { get; set; }
            public string RabbitQueueCrm { get; set; }
            public string SmtpHost { get; set; }
            public int SmtpPort { get; set; }
            public string EmailFrom { get; set; }
        }

        public class User
        {
            public string Name { get; set; }
            public string Email { get; set; }
        }

        public class NoboxAgent
        {
            public bool IsReady { get; set; }
            public bool IsExpired { get; set; }
        }

        /// <summary>
        /// A reply of the bot cloud: its type and the payload that ProcessMessage renders.
        /// </summary>
        public class BotCloudWebhook
        {
            public string type { get; set; }
            public dynamic payload { get; set; }
        }
    }
}
