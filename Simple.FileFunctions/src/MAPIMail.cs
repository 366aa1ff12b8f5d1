/*
 * Opens a mail dialog through MapiMailMessage with the given subject and body and one
 * MailAttachment per file path.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Simple.FileFunctions
{
    public static class MAPIMail
    {
        public static void EmailFies(string[] SourceFiles, string EmailAddress = "", string Subject = "", string Body = "")
        {
            var attachments = new List<MailAttachment>();
            MailAttachment attachment;

            // SourceFiles must not be null, because foreach over a null array throws.
            foreach (var sourceFile in SourceFiles)
            {
                attachment = new MailAttachment(sourceFile);
                attachments.Add(attachment);
            }

            MapiMailMessage message = new MapiMailMessage(Subject, Body, attachments, null);

            message.ShowDialog();
        }
    }
}
