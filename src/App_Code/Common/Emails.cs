/*
 * Builds and sends the site's mails. The MailServer singleton turns an account name into a sender
 * address. BingoEmail.Send then loads the template file on every call, picks a template by id,
 * fills in its subject and body, and hands the message to an SmtpClient built from the
 * application's mail settings.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Net.Mail;
using System.Text;
using System.Web;
using System.Xml;

namespace Bingo.Infrastructure.Emails
{
    /// <summary>Makes the site's mails; each sender account's address is appSettings "MailAccount.{account}".</summary>
    public class MailServer
    {
        private static readonly MailServer instance = new MailServer();

        public static MailServer Instance
        {
            get { return instance; }
        }

        public BingoEmail CreateBingoEmail(string account)
        {
            // A missing setting gives a null address, which the MailAddress constructor rejects
            // with an exception.
            return new BingoEmail(new MailAddress(ConfigurationManager.AppSettings["MailAccount." + account]));
        }
    }

    /// <summary>A mail from one sender whose subject and body come from App_Data/MailTemplates.xml.</summary>
    public class BingoEmail
    {
        private readonly MailAddress from;

        public BingoEmail(MailAddress from)
        {
            this.from = from;
        }

        /// <summary>Sends the template of actionId with each {name} replaced by its parameter's value.</summary>
        public void Send(MailAddress to, string actionId, Dictionary<string, string> parms)
        {
            XmlDocument templates = new XmlDocument();
            templates.Load(HttpRuntime.AppDomainAppPath + "App_Data/MailTemplates.xml");
            // An id with no matching template leaves the node null, so the next lines throw before
            // any mail is sent.
            XmlNode template = templates.SelectSingleNode("/templates/template[@id='" + actionId + "']");
            using (MailMessage mail = new MailMessage(from, to))
            {
                mail.Subject = Fill(template["subject"].InnerText, parms);
                mail.Body = Fill(template["body"].InnerText, parms);
                mail.SubjectEncoding = mail.BodyEncoding = Encoding.UTF8;
                new SmtpClient().Send(mail);
            }
        }

        private static string Fill(string text, Dictionary<string, string> parms)
        {
            StringBuilder filled = new StringBuilder(text);
            foreach (KeyValuePair<string, string> parm in parms)
            {
                // Pairs are applied in dictionary order, and placeholders without a parameter stay
                // as written. For example, with a = x, the text {a} {b} becomes x {b}.
                filled.Replace("{" + parm.Key + "}", parm.Value);
            }
            return filled.ToString().Trim();
        }
    }
}
