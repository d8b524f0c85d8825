// Stand-in for Microsoft Exchange Server's transport agent SDK (Microsoft.Exchange.Data.Transport.Email):
// only the members that the ORF agents call.
using System;
using System.IO;
using System.Text;

namespace Microsoft.Exchange.Data.Transport.Email
{
    /// <summary>
    /// The message's header fields, read from its MIME content; a missing field is null.
    /// </summary>
    public class EmailMessage
    {
        private string messageId;
        private string subject;

        internal EmailMessage(byte[] mimeContent)
        {
            using (StringReader reader = new StringReader(Encoding.UTF8.GetString(mimeContent)))
            {
                string field = null;
                string line;

                // Header fields end at the first empty line; a line that starts with white space
                // continues the field before it.
                while ((line = reader.ReadLine()) != null && line.Length > 0)
                {
                    if ((line[0] == ' ' || line[0] == '\t') && field != null)
                    {
                        field += line;
                        continue;
                    }
                    ReadField(field);
                    field = line;
                }
                ReadField(field);
            }
        }

        private void ReadField(string field)
        {
            int colonIndex = (field == null) ? -1 : field.IndexOf(':');

            if (colonIndex > 0)
            {
                string name = field.Substring(0, colonIndex).Trim();
                string value = field.Substring(colonIndex + 1).Trim();

                if (messageId == null && name.Equals("Message-ID", StringComparison.OrdinalIgnoreCase))
                {
                    messageId = value;
                }
                else if (subject == null && name.Equals("Subject", StringComparison.OrdinalIgnoreCase))
                {
                    subject = value;
                }
            }
        }

        public string MessageId { get { return messageId; } }

        public string Subject { get { return subject; } }
    }
}
