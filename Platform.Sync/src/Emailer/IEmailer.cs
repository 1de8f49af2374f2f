/*
 * Sends a mail message with optional string attachments, returning a bool.
 */
using System.Net.Mail;

namespace Platform.Sync.Emailer
{
    public interface IEmailer
    {
        bool SendEmail(MailMessage message, string[] attachments = null);
    }
}
