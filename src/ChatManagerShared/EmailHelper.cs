using Serilog;
using System;
using System.Net.Mail;

namespace ChatManagerShared
{
    public static class EmailHelper
    {
        /// <summary>
        /// Tells the user by mail, through the SMTP server in the settings, that the account's
        /// session has ended. A failure is only logged.
        /// </summary>
        public static void SendNotifSessionExpire(string email, ChatM.User user, Account account)
        {
            try
            {
                using var smtp = new SmtpClient(ChatM.Cfg.SmtpHost, ChatM.Cfg.SmtpPort);
                smtp.Send(new MailMessage(ChatM.Cfg.EmailFrom, email,
                    $"Sesi {account.Name} berakhir",
                    $"Halo {user.Name},\n\nsesi Blibli Seller akun {account.Name} ({account.Id}) telah berakhir. Silakan login kembali."));
                Log.Information("Email session expired sent to {0}", email);
            }
            catch (Exception e)
            {
                Log.Error("SendNotifSessionExpire: {0}", e.Message);
            }
        }
    }
}
