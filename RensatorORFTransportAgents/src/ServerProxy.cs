using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Transport.Routing;

namespace Rensator.ORF.TransportAgents
{
    /// <summary>
    /// Supports calling methods on the ORF Service COM object.
    /// </summary>
    internal sealed class ServerProxy : IServer
    {
        #region Constants

        // Event source identifier passed to the ORF Service.
        private const string EVENT_SOURCE_ID            = "MSEXCHANGE";

        // Protocol version passed to the ORF Service.
        private const string CONNECTOR_PROTOCOL_VERSION = "5";
        // Authentication type values passed to the ORF Service.
        private const int AUTH_TYPE_ANONYMOUS           = 0;
        private const int AUTH_TYPE_ORGANIZATION        = 1;
        private const int AUTH_TYPE_PARTNER             = 2;

        // Parameter number offset where a ReportError method call starts to pass in envelope recipients.
        private const int BASE_OFFSET_REPORT_ERROR_ENVELOPERECIPIENTS = 10;

        #endregion
        #region Members

        /// <summary>
        /// Holds the remote type.
        /// </summary>
        private Type serverType;

        /// <summary>
        /// Holds the remote object.
        /// </summary>
        private object server;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="ServerProxy"/> class.
        /// </summary>
        /// <param name="serverType">The type of the server.</param>
        /// <param name="server">The remote server object instance.</param>
        public ServerProxy(Type serverType, object server)
        {
            this.serverType = serverType;
            this.server = server;
        }

        /// <summary>
        /// Executes a method on the remote server object and catches known type of marshaling errors providing orf-specific error messages.
        /// </summary>
        /// <param name="methodName">
        /// A string holding the remote method name to execute.
        /// </param>
        /// <param name="parameters">
        /// An array of parameters to pass to the remote method.
        /// </param>
        /// <returns>An object holding the result of the method call or null if the remote method does not return.</returns>
        private object InvokeServerMethod(string methodName, object[] parameters)
        {
            object returnValue = null;

            try {
                // IgnoreCase lets the dispatch name match whatever case the service uses. Callers
                // wrap their encoded array as the single element of parameters, so the remote
                // method receives one array argument.
                returnValue = serverType.InvokeMember(
                    methodName,
                    BindingFlags.InvokeMethod | BindingFlags.IgnoreCase,
                    null,
                    server,
                    parameters);
            } catch (System.Runtime.InteropServices.COMException comEx) {
                // The remote method could not be found on the server object.
                if (comEx.ErrorCode == -2147352570) // == DISP_E_MEMBERNOTFOUND
                {
                    // DISP_E_MEMBERNOTFOUND means the service has no method by this name. It is
                    // turned into a VSAgentException so that callers report it like other agent
                    // errors.
                    throw new VSAgentException(
                        String.Format("ORF server method {0} does not exist. {1}",
                            methodName,
                            "The ORF Service does not support this version of the ORF Transport Agent. The version of ORF components is probably out of sync."));
                } else {
                    // Other COM failures are rethrown unchanged, keeping their original stack.
                    throw;
                }
            } catch (TargetInvocationException tiEx) {
                // This is an unhandled exception on the remote server side.
                throw new VSAgentException(
                    String.Format("Error calling ORF server method {0} (\"{1}\"). {2}",
                        methodName,
                        tiEx.Message,
                        "The ORF Service does not support this version of the ORF Transport Agent. The version of ORF components is probably out of sync."));
            }

            return returnValue;
        }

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
            string emailMessageID,
            string emailSubject,
            string envelopeSender,
            List<string> envelopeRecipients,
            string message)
        {
            // Encode InvokingEvent (0 = any event).
            int invokingEventId = 0;
            // A null invokingEvent, or a value without a case, encodes as 0 (any event).
            if (invokingEvent.HasValue) {
                switch (invokingEvent.Value) {
                    case InvokingEvent.BeforeArrival: invokingEventId = 1; break;
                    case InvokingEvent.OnArrival: invokingEventId = 2; break;
                    case InvokingEvent.Outbound: invokingEventId = 3; break;
                    default: break;
                }
            }

            // Now build the parameters array in the order expected by ORF.
            object[] paramArray = new object[BASE_OFFSET_REPORT_ERROR_ENVELOPERECIPIENTS 
                + ((envelopeRecipients != null) ? envelopeRecipients.Count : 0)];

            // Layout: 0 flag, 1 warning flag, 2 event id, 3 source id, 4 IP, 5 HELO, 6 message ID,
            // 7 subject, 8 message, 9 sender, then one recipient per slot from 10. The message
            // comes before the sender. Example: two recipients give a 12-element array, with the
            // recipients at 10 and 11.
            paramArray[0] = true; // No version info present since we don't deem it needed as of now.
            // True only for Warning. Every other severity is sent as false.
            paramArray[1] = (severity == EventSeverity.Warning);
            paramArray[2] = invokingEventId;

            paramArray[3] = EVENT_SOURCE_ID;

            // Null strings become empty, so none of the fixed slots is left null.
            paramArray[4] = (relatedIP != null) ? relatedIP : string.Empty;
            paramArray[5] = (heloDomain != null) ? heloDomain : string.Empty;
            paramArray[6] = (emailMessageID != null) ? emailMessageID : string.Empty;
            paramArray[7] = (emailSubject != null) ? emailSubject : string.Empty;
            paramArray[8] = (message != null) ? message : string.Empty;
            paramArray[9] = (envelopeSender != null) ? envelopeSender : string.Empty;

            if (envelopeRecipients != null) {
                for (int i = 0; i < envelopeRecipients.Count; i++) {
                    paramArray[BASE_OFFSET_REPORT_ERROR_ENVELOPERECIPIENTS + i] = envelopeRecipients[i];
                }
            }
            return paramArray;
        }

        /// <summary>
        /// Encodes all the parameters for a Outbound event call to the remote server.
        /// </summary>
        private object[] EncodeParametersForCallEventOutbound(OutboundEventProperties props)
        {
            // One slot for the protocol version and five fixed fields, then one slot per external
            // recipient. Example: three recipients give 9 elements, with the recipients at 6, 7
            // and 8.
            object[] paramArray = new object[1 + 5 + props.OutboundEnvelopeRecipients.Count];

            // Populate array with arguments following protocol version 5.
            paramArray[0] = CONNECTOR_PROTOCOL_VERSION;
            paramArray[1] = true; // No version info present since we don't deem it needed as of now.
            paramArray[2] = EVENT_SOURCE_ID;

            paramArray[3] = string.Empty; // Left empty for outbound.

            // Add email fields.
            paramArray[4] = props.EmailSubject;
            // Unlike the ReportError encoding, the subject and sender are passed without null
            // replacement. An empty sender stands for the null reverse-path.
            paramArray[5] = props.EnvelopeSender;

            // Copy all recipients to method parameters array.
            for (int i = 0; i < props.OutboundEnvelopeRecipients.Count; i++) {
                paramArray[6 + i] = props.OutboundEnvelopeRecipients[i];
            }

            return paramArray;
        }

        /// <summary>
        /// Converts the internal (and strongly typed) authentication type to its representation in the XAPI transport layer.
        /// </summary>
        /// <param name="authType">Strongly typed authentication type.</param>
        /// <returns>XAPI transport layer representation to use when speaking to the ORF Server</returns>
        private static int GetAuthenticationTypeInTransportFormat(SmtpAuthenticationType authType)
        {
            // Any value without a case encodes as 0 (anonymous). SmtpEventPropertiesBase.Refresh
            // throws for unknown sources, so only the three listed values come from there.
            int authenticationType = 0;

            switch (authType) {
                case SmtpAuthenticationType.Anonymous:
                    authenticationType = AUTH_TYPE_ANONYMOUS;
                    break;
                case SmtpAuthenticationType.Organization:
                    authenticationType = AUTH_TYPE_ORGANIZATION;
                    break;
                case SmtpAuthenticationType.Partner:
                    authenticationType = AUTH_TYPE_PARTNER;
                    break;
            }

            return authenticationType;
        }

        /// <summary>
        /// Encodes all the parameters for a BeforeArrival event call to the remote server.
        /// </summary>
        private object[] EncodeParametersForCallEventBeforeArrival(BeforeArrivalEventProperties props)
        {
            // Nine fixed slots with no recipient list. The HELO domain comes before the remote IP
            // here, the reverse of the OnArrival layout.
            object[] paramArray = new object[9]
                {
                    CONNECTOR_PROTOCOL_VERSION,
                    true, // No version info present since we don't deem it needed as of now.
                    EVENT_SOURCE_ID,
                    props.HELODomain,
                    props.RemoteIP,
                    GetAuthenticationTypeInTransportFormat(props.Authentication),
                    props.IsAntiSpamBypass,
                    props.EnvelopeSender,
                    props.EnvelopeRecipient
                };

            return paramArray;
        }

        /// <summary>
        /// Encodes all the parameters for an OnArrival event call to the remote server.
        /// </summary>
        private object[] EncodeParametersForCallEventOnArrival(OnArrivalEventProperties props)
        {
            // The 13 fixed slots are version, flag, source, IP, HELO, sender, auth, bypass,
            // message ID, subject, size, read stream and write stream. Recipients follow from 13.
            // Example: two recipients give 15 elements.
            object[] paramArray = new object[13 + props.EnvelopeRecipients.Count];

            // Populate array with arguments following protocol version 5.
            paramArray[0] = CONNECTOR_PROTOCOL_VERSION;

            paramArray[1] = true; // No version info present since we don't deem it needed as of now.
            paramArray[2] = EVENT_SOURCE_ID;
            paramArray[3] = props.RemoteIP;
            paramArray[4] = props.HELODomain;
            paramArray[5] = props.EnvelopeSender;

            paramArray[6] = GetAuthenticationTypeInTransportFormat(props.Authentication); 
            paramArray[7] = props.IsAntiSpamBypass;

            paramArray[8] = props.MessageID;
            paramArray[9] = props.EmailSubject;
            paramArray[10] = props.EmailSizeBytes;

            // Both streams are wrapped so that the service can reach them through COM.
            paramArray[11] = new ComIStreamWrapper(props.EmailReadStream);
            paramArray[12] = new ComIStreamWrapper(props.EmailWriteStream);

            // Copy all recipients to method parameters array.
            for (int i = 0; i < props.EnvelopeRecipients.Count; i++) {
                paramArray[13 + i] = props.EnvelopeRecipients[i];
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

            // A returned array of VARIANTs arrives here as object[]. Slots: 0 reject, 1 response
            // code, 2 response text, 3 close connection, 4 rewrite email, 6 rewrite recipients,
            // and new recipients from 7 onward. Slot 5 is not read, and an array shorter than 7
            // elements throws IndexOutOfRangeException.
            if (rawActionsInfo is Object[]) {
                object[] varValues = (object[])rawActionsInfo;
                returnValue = new Actions();

                returnValue.RejectCommand = Convert.ToBoolean(varValues[0]);
                // Convert.ToUInt32 throws OverflowException for a negative code and
                // FormatException for non-numeric text.
                returnValue.SmtpResponseCode = Convert.ToUInt32(varValues[1]);
                returnValue.SmtpResponseText = Convert.ToString(varValues[2]);
                returnValue.CloseConnectionOnRejection = Convert.ToBoolean(varValues[3]);
                returnValue.RewriteEmail = Convert.ToBoolean(varValues[4]);
                returnValue.RewriteRecipientList = Convert.ToBoolean(varValues[6]);

                for (int i = 7; i < varValues.Length; i++) {
                    returnValue.NewRecipientList.Add(Convert.ToString(varValues[i]));
                }
            } else if (rawActionsInfo == null || rawActionsInfo is DBNull) { // Server return NULL and does not request any actions.
                // Nothing requested.
                return null;
            } else { // Unanticipated type.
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
            object[] paramArray = EncodeParametersForCallReportError(
                severity, invokingEvent, relatedIP, heloDomain, emailMessageID,
                emailSubject, envelopeSender, envelopeRecipients, message);

            // Make the call.
            InvokeServerMethod("ReportError", new object[] { paramArray });
        }
        

        /// <see cref="IServer.EventBeforeArrival"/>
        public Actions EventBeforeArrival(BeforeArrivalEventProperties props)
        {
            // Encode call and make invoked.
            object[] paramArray = EncodeParametersForCallEventBeforeArrival(props);
            // A null result means the service requested nothing. The agent then leaves the command
            // as it is.
            object returnValues = InvokeServerMethod("EventBeforeArrival", new object[] { paramArray });

            // Decode return and return it.
            return DecodeActionsResponse(returnValues);
        }

        /// <see cref="IServer.EventOnArrival"/>
        public Actions EventOnArrival(OnArrivalEventProperties props)
        {
            // Encode call and make invoked.
            object[] paramArray = EncodeParametersForCallEventOnArrival(props);
            object returnValues = InvokeServerMethod("EventOnArrival", new object[] { paramArray });

            // Decode return and return it.
            return DecodeActionsResponse(returnValues);
        }

        /// <see cref="IServer.EventOutbound"/>
        public void EventOutbound(OutboundEventProperties props)
        {
            // Encode, invoke and ignore return.
            object[] paramArray = EncodeParametersForCallEventOutbound(props);
            // The remote method name differs from this method's name. The result is discarded
            // because the Outbound event takes no actions.
            InvokeServerMethod("OutboundEmailEvent", new object[] { paramArray });
        }

        public void ReleaseServer()
        {
            // Drops every runtime reference to the COM object at once, so this proxy cannot make
            // further calls afterwards.
            Marshal.FinalReleaseComObject(server);
        }
        #endregion
    }

}
