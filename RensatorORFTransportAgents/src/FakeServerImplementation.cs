using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.IO;

namespace Rensator.ORF.TransportAgents
{
    // A fake server implementation called by the agents for testing.
    // This emulates the ORF service.
    class FakeServerImplementation : IServer
    {
        #region ORF Protocol Constants

        // Protocol version 5 for Exchange 2007.
        private const int ORF_REQUEST_VERSION = 5;

        // Style: 1 for Exchange 2007.
        private const int ORF_REQUEST_STYLE_EXCHANGE2007 = 1;

        // Valid values for authentication type: 0 = anonymous; 1 = partner; 2 = organization.
        private const int ORF_AUTH_TYPE_ANONYMOUS = 0;
        private const int ORF_AUTH_TYPE_PARTNER = 1;
        private const int ORF_AUTH_TYPE_ORGANIZATION = 2;

        // Valid values for InvokingEvent: 0 = unspecified (ReportError); 1 = BeforeArrival; 2 = OnArrival; 3 = Outbound
        private const int INVOKINGEVENT_UNSPECIFIED = 0;
        private const int INVOKINGEVENT_BEFOREARRIVAL = 1;
        private const int INVOKINGEVENT_ONARRIVAL = 2;
        private const int INVOKINGEVENT_OUTBOUND = 3;
        /// <summary>
        /// Sent for an invokingEvent value that has no case. A null invokingEvent sends
        /// INVOKINGEVENT_UNSPECIFIED instead.
        /// </summary>
        private const int INVOKINGEVENT_INVALID = 0xff;

        #endregion

        /// <summary>
        /// Encodes all the parameters for a ReportError call to the remote server.
        /// </summary>
        /// <returns>
        /// Returns an <see cref="Object"/> array suitable for encoding a ReportError call.
        /// </returns>
        private object[] EncodeParametersForCallReportError(
            EventSeverity severity,
            InvokingEvent? invokingEvent,
            string relatedIP,
            string heloDomain,
            string envelopeSender,
            List<string> envelopeRecipients,
            string message)
        {
            // Encode InvokingEvent.
            int invokingEventId = INVOKINGEVENT_INVALID;
            if (invokingEvent.HasValue) {
                switch (invokingEvent.Value) {
                    case InvokingEvent.BeforeArrival: invokingEventId = INVOKINGEVENT_BEFOREARRIVAL; break;
                    case InvokingEvent.OnArrival: invokingEventId = INVOKINGEVENT_ONARRIVAL; break;
                    case InvokingEvent.Outbound: invokingEventId = INVOKINGEVENT_OUTBOUND; break;
                    default: break;
                }
            } else {
                invokingEventId = INVOKINGEVENT_UNSPECIFIED;
            }

            // Encode envelopeRecipients list.
            StringBuilder envelopeRecipientsString = new StringBuilder();
            // Recipients are joined with ";" and the trailing separator is removed. Example:
            // recipients x and y give "x;y". A null or empty list gives an empty string.
            if (envelopeRecipients != null) {
                foreach (string recipient in envelopeRecipients) {
                    envelopeRecipientsString.Append(recipient);
                    envelopeRecipientsString.Append(";");
                }
                if (envelopeRecipientsString.Length > 0) {
                    envelopeRecipientsString.Remove(envelopeRecipientsString.Length - 1, 1);
                }
            }

            // Now build the parameters array in the order expected by ORF.
            string encodedEnvelopeRecipients = envelopeRecipientsString.ToString();
            // Eight fixed slots, with all recipients in one string. Warning encodes as 0 and every
            // other severity as 1. The message is passed as given, so it may be null.
            object[] paramArray = new object[8] {
                ORF_REQUEST_VERSION,
                ORF_REQUEST_STYLE_EXCHANGE2007,
                invokingEventId,
                (severity == EventSeverity.Warning) ? 0 : 1,
                (relatedIP != null) ? relatedIP : string.Empty,
                (envelopeSender != null) ? envelopeSender : string.Empty,
                encodedEnvelopeRecipients,
                message
            };

            return paramArray;
        }

        /// <summary>
        /// Encodes all the parameters for a BeforeArrival event call to the remote server.
        /// </summary>
        private object[] EncodeParametersForCallEventBeforeArrival(BeforeArrivalEventProperties props)
        {
            // In this layout there is no source id, and the authentication type comes last at
            // index 7.
            object[] paramArray = new object[8];

            // Populate array with arguments following V5 protocol.
            paramArray[0] = ORF_REQUEST_VERSION;
            paramArray[1] = ORF_REQUEST_STYLE_EXCHANGE2007;

            paramArray[2] = props.RemoteIP != null ? props.RemoteIP : string.Empty;
            paramArray[3] = props.HELODomain != null ? props.HELODomain : string.Empty;
            paramArray[4] = props.EnvelopeSender != null ? props.EnvelopeSender : string.Empty;
            paramArray[5] = props.EnvelopeRecipient != null ? props.EnvelopeRecipient : string.Empty;
            paramArray[6] = props.IsAntiSpamBypass;

            int authType = ORF_AUTH_TYPE_ANONYMOUS;
            switch (props.Authentication) {
                case SmtpAuthenticationType.Anonymous: authType = ORF_AUTH_TYPE_ANONYMOUS; break;
                case SmtpAuthenticationType.Organization: authType = ORF_AUTH_TYPE_ORGANIZATION; break;
                case SmtpAuthenticationType.Partner: authType = ORF_AUTH_TYPE_PARTNER; break;
                default: break;
            }
            paramArray[7] = authType;

            return paramArray;
        }

        /// <summary>
        /// Encodes all the parameters for an OnArrival event call to the remote server.
        /// </summary>
        private object[] EncodeParametersForCallEventOnArrival(OnArrivalEventProperties props)
        {
            // Twelve fixed slots, with recipients from index 12. Example: two recipients give 14
            // elements.
            object[] paramArray = new object[12 + props.EnvelopeRecipients.Count];

            // Populate array with arguments following V5 protocol.
            paramArray[0] = ORF_REQUEST_VERSION;
            paramArray[1] = ORF_REQUEST_STYLE_EXCHANGE2007;

            paramArray[2] = props.RemoteIP != null ? props.RemoteIP : string.Empty;
            paramArray[3] = props.HELODomain != null ? props.HELODomain : string.Empty;
            paramArray[4] = props.EnvelopeSender != null ? props.EnvelopeSender : string.Empty;
            paramArray[5] = props.IsAntiSpamBypass;

            int authType = ORF_AUTH_TYPE_ANONYMOUS;
            switch (props.Authentication) {
                case SmtpAuthenticationType.Anonymous: authType = ORF_AUTH_TYPE_ANONYMOUS; break;
                case SmtpAuthenticationType.Organization: authType = ORF_AUTH_TYPE_ORGANIZATION; break;
                case SmtpAuthenticationType.Partner: authType = ORF_AUTH_TYPE_PARTNER; break;
                default: break;
            }
            paramArray[6] = authType;

            paramArray[7] = props.MessageID != null ? props.MessageID : string.Empty;
            paramArray[8] = props.EmailSubject != null ? props.EmailSubject : string.Empty;
            paramArray[9] = props.EmailSizeBytes;

            paramArray[10] = new ComIStreamWrapper(props.EmailReadStream);
            paramArray[11] = new ComIStreamWrapper(props.EmailWriteStream);

            // Copy all recipients to method parameters array.
            for (int i = 0; i < props.EnvelopeRecipients.Count; i++) {
                paramArray[12 + i] = props.EnvelopeRecipients[i];
            }

            return paramArray;
        }

        /// <summary>
        /// Returns null or an Actions struct containing the decoded representation of the actions returned (or not) by the server.
        /// </summary>
        /// <param name="rawActionsInfo">
        /// The actions information returned by the server as a VARIANT type.
        /// </param>
        /// <returns>
        /// Null if the server did not return any actions suitable for execution by the agent.
        /// An Actions structure if the server did return valid actions.
        /// </returns>
        private Actions DecodeActionsResponse(object rawActionsInfo)
        {
            Actions returnValue = null;

            if (rawActionsInfo is Object[]) {
                object[] varValues = (object[])rawActionsInfo;
                returnValue = new Actions();

                returnValue.RejectCommand = Convert.ToBoolean(varValues[0]);
                returnValue.SmtpResponseCode = Convert.ToUInt32(varValues[1]);
                returnValue.SmtpResponseText = Convert.ToString(varValues[2]);
                returnValue.CloseConnectionOnRejection = Convert.ToBoolean(varValues[3]);
                returnValue.RewriteEmail = Convert.ToBoolean(varValues[4]);
                // Same slot layout as the ServerProxy decoder. Slot 5 is skipped and recipients
                // start at 7.
                returnValue.RewriteRecipientList = Convert.ToBoolean(varValues[6]);

                for (int i = 7; i < varValues.Length; i++) {
                    returnValue.NewRecipientList.Add(Convert.ToString(varValues[i]));
                }
            } else if (rawActionsInfo is DBNull) {
                return null;
            } else {
                throw new VSAgentException(String.Format("Cannot decode actions: source type {0} is not supported.",
                    rawActionsInfo.GetType().FullName));
            }

            return returnValue;
        }

        #region IServer Members

        /// <see cref="IServer.ReportError"/>
        public void ReportError(
            EventSeverity severity,
            InvokingEvent? invokingEvent,
            string relatedIP,
            string heloDomain,
            string emailMessageID,
            string emailSubject,
            string envelopeSender,
            List<string> envelopeRecipients,
            string message)
        {
            // The fake implementation only counts the recipients.
            int recipientCount = 1;
            if (envelopeRecipients != null) {
                foreach (string recipient in envelopeRecipients) {
                    recipientCount++;
                }
            }
        }

        /// <see cref="IServer.EventBeforeArrival"/>
        public Actions EventBeforeArrival(BeforeArrivalEventProperties props)
        {
            // Null stands for "no actions", as DBNull does in DecodeActionsResponse.
            return null;
        }

        /// <see cref="IServer.EventOnArrival"/>
        public Actions EventOnArrival(OnArrivalEventProperties props)
        {
            // Set actions to return to Agent.
            Actions returnValue = new Actions();

            // Only RewriteEmail is true, so the response code, text and recipient list are
            // returned but none is flagged for use.
            returnValue.RejectCommand = false;
            returnValue.SmtpResponseCode = 550;
            // Multi-line SMTP reply text: each line uses the "550-" continuation form and ends
            // with CRLF.
            returnValue.SmtpResponseText = "550-5.1.2 You are the bad guy.\r\n550-5.1.2 You need a break.\r\n";
            returnValue.RewriteRecipientList = false;
            returnValue.NewRecipientList.Add("joe@example.org");
            returnValue.NewRecipientList.Add("jane@example.org");
            returnValue.RewriteEmail = true;

            // Actually rewrite the email stream.
            using (System.IO.FileStream source = new System.IO.FileStream(
                "E:\\ORF\\test\\rewritethis.eml", System.IO.FileMode.Open)) {
                int i = 0;
                byte[] block = new byte[1024 * 64];

                // Copies the file in blocks of 65536 bytes (64 KiB). Read returns 0 only at end of
                // file, which ends the loop. A missing file throws FileNotFoundException out of
                // EventOnArrival.
                do {
                    i = source.Read(block, 0, block.Length);
                    if (i > 0) {
                        props.EmailWriteStream.Write(block, 0, i);
                    }
                } while (i > 0);
            }

            return returnValue;
        }

        /// <see cref="IServer.EventOutbound"/>
        public void EventOutbound(OutboundEventProperties props)
        {
            // no-op
        }

        public void ReleaseServer()
        {
            // no-op
        }
        #endregion
    }
}
