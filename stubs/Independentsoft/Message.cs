// Replacement of the Independentsoft MSG/MIME members GalmeLix calls (OutlookRibbon.ConvertMSGToEMLUsingIndependentsoft):
// Msg.Message reads an Outlook .msg with MsgReader, ConvertToMimeMessage builds the MIME message with MimeKit,
// Email.Mime.Message.Save writes it as an .eml file.
using System;
using System.IO;
using MimeKit;
using MimeKit.Utils;
using Storage = MsgReader.Outlook.Storage;
using RecipientType = MsgReader.Outlook.RecipientType;

namespace Independentsoft.Msg
{
    public class Message
    {
        private readonly string msgFile;

        public Message(string fileName)
        {
            if (!File.Exists(fileName))
                throw new FileNotFoundException(fileName);
            msgFile = fileName;
        }

        public Independentsoft.Email.Mime.Message ConvertToMimeMessage()
        {
            using (var msg = new Storage.Message(msgFile))
            {
                var mime = new MimeMessage();
                mime.Subject = msg.Subject ?? "";
                if (msg.Sender != null && !string.IsNullOrEmpty(msg.Sender.Email))
                    mime.From.Add(new MailboxAddress(msg.Sender.DisplayName ?? "", msg.Sender.Email));
                foreach (var recipient in msg.Recipients)
                {
                    if (string.IsNullOrEmpty(recipient.Email))
                        continue;
                    var address = new MailboxAddress(recipient.DisplayName ?? "", recipient.Email);
                    if (recipient.Type == RecipientType.Cc)
                        mime.Cc.Add(address);
                    else if (recipient.Type == RecipientType.Bcc)
                        mime.Bcc.Add(address);
                    else
                        mime.To.Add(address);
                }
                if (msg.SentOn.HasValue)
                    mime.Date = msg.SentOn.Value;

                var builder = new BodyBuilder { TextBody = msg.BodyText, HtmlBody = msg.BodyHtml };
                foreach (var item in msg.Attachments)
                {
                    var attachment = item as Storage.Attachment;
                    if (attachment == null || attachment.Data == null)
                        continue;
                    var name = string.IsNullOrEmpty(attachment.FileName) ? "attachment" : attachment.FileName;
                    // Inline images keep their content id so the HTML body's cid: links still resolve.
                    if (!string.IsNullOrEmpty(attachment.ContentId) && attachment.IsInline)
                        builder.LinkedResources.Add(name, attachment.Data).ContentId = attachment.ContentId;
                    else
                        builder.Attachments.Add(name, attachment.Data);
                }
                mime.Body = builder.ToMessageBody();
                if (string.IsNullOrEmpty(mime.MessageId))
                    mime.MessageId = MimeUtils.GenerateMessageId();
                return new Independentsoft.Email.Mime.Message(mime);
            }
        }
    }
}

namespace Independentsoft.Email.Mime
{
    public class Message
    {
        private readonly MimeMessage mimeMessage;

        internal Message(MimeMessage mimeMessage)
        {
            this.mimeMessage = mimeMessage;
        }

        public void Save(string fileName)
        {
            mimeMessage.WriteTo(fileName);
        }
    }
}
