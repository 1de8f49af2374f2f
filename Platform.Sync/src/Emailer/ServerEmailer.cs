/*
 * Attaches any given files to the message by path, then sends it through a default-constructed
 * SmtpClient.
 */
#pragma warning disable 1591
using System.Net.Mail;

namespace Platform.Sync.Emailer
{
    public class ServerEmailer : IEmailer
    {
        public bool SendEmail(MailMessage message, string[] attachments = null)
        {
            if (attachments != null)
            {
                foreach (var attachment in attachments)
                {
                    message.Attachments.Add(new Attachment(attachment));
                }
            }

            using (var client = new SmtpClient())
            {
                client.Send(message);
            }

            // Failures surface as exceptions from Send, so this never returns false.
            return true;
        }
    }
}
