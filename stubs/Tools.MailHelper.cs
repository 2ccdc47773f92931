// Stand-in for Melmedex.Tools.MailHelper, the maker's mail server client (not served by any registry).
// MailService composes a real HTML mail with System.Net.Mail and delivers it as an .eml file into
// the pickup folder that its settings name, in the place of a mail server.
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;
using Melmedex.Tools.Common;

namespace Melmedex.Tools.MailHelper
{
    public class MailServiceSettings : ServiceSettings
    {
        public MailServiceSettings()
        {
            Type = typeof(MailService).GetTypeAndAssemblyName();
        }

        public string PickupDirectory { get; set; }
        public string From { get; set; }
    }

    public class MailService : Service
    {
        readonly MailServiceSettings _settings;

        public MailService(MailServiceSettings settings) : base(settings)
        {
            _settings = settings;
        }

        public Task<bool> SendHtmlMail(string to, string subject, string toName, string htmlBody)
        {
            Directory.CreateDirectory(_settings.PickupDirectory);
            using (var message = new MailMessage(new MailAddress(_settings.From), new MailAddress(to, toName)))
            using (var client = new SmtpClient())
            {
                message.Subject = subject;
                message.Body = htmlBody;
                message.IsBodyHtml = true;
                client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                client.PickupDirectoryLocation = Path.GetFullPath(_settings.PickupDirectory);
                client.Send(message);
            }
            return Task.FromResult(true);
        }
    }

    public static class EmailTemplates
    {
        public static string GetJobHtmlTemplate(string text, string link, string jobId)
        {
            return $"<html><body><p>{WebUtility.HtmlEncode(text)}</p>"
                + $"<p><a href=\"{WebUtility.HtmlEncode(link)}\">{WebUtility.HtmlEncode(link)}</a></p>"
                + $"<p>Job {WebUtility.HtmlEncode(jobId)}</p></body></html>";
        }
    }
}
