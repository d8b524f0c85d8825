using System;
using System.Collections.Generic;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;


namespace Rensator.ORF.TransportAgents
{
    // Represents the actions to be perfomed by the agent, this is usually obtained
    // from the data returned by the server.
    internal sealed class Actions
    {
        #region Members/properties

        /// <summary>
        /// Holds a Boolean value that indicates whether the agent should reject the current SMTP command
        /// using SmtpResponseCode and SmtpResponseText.
        /// </summary>
        private bool rejectCommand;
        /// <summary>
        /// When true, the command is rejected with SmtpResponseCode and SmtpResponseText. Those two
        /// values only take effect together with this flag.
        /// </summary>
        public bool RejectCommand { get { return rejectCommand; } set { rejectCommand = value; } }

        /// <summary>
        /// Holds a 32-bit unsigned value that specifies the SMTP response code to be returned to the client for the current
        /// SMTP session. Only used when RejectCommand is set.
        /// </summary>
        private uint smtpResponseCode = 550;
        /// <summary>
        /// Defaults to 550 for an Actions instance built without setting a code.
        /// </summary>
        public uint SmtpResponseCode { get { return smtpResponseCode; } set { smtpResponseCode = value; } }

        /// <summary>
        /// Holds the text of the SMTP response that goes with SmtpResponseCode.
        /// </summary>
        private string smtpResponseText = "";
        public string SmtpResponseText { get { return smtpResponseText; } set { smtpResponseText = value; } }

        /// <summary>
        /// Indicates whether or not to close the connection to the remote server when the command is rejected.
        /// </summary>
        private bool closeConnectionOnRejection;
        public bool CloseConnectionOnRejection { get { return closeConnectionOnRejection; } set { closeConnectionOnRejection = value; } }

        /// <summary>
        /// Holds a Boolean value whose value indicates whether or not to rewrite the incoming email message.
        /// Applicable only to OnArrivalEvent.
        /// </summary>
        private bool rewriteEmail;
        public bool RewriteEmail { get { return rewriteEmail; } set { rewriteEmail = value; } }

        /// <summary>
        /// Holds a Boolean value whose value indicates whether or not to use NewRecipientList to rewrite list of
        /// recipients or to leave the envelope recipient list alone.
        /// Only applicable to OnArrivalEvent.
        /// </summary>
        private bool rewriteRecipientList;
        public bool RewriteRecipientList { get { return rewriteRecipientList; } set { rewriteRecipientList = value; } }

        /// <summary>
        /// Holds the new envelope recipient list as a list of recipient addresses.
        /// Applicable to OnArrivalEvent only.
        /// </summary>
        private List<string> newRecipientList = new List<string>();
        /// <summary>
        /// The list is get-only, so callers fill it in place. It starts empty and is never null.
        /// </summary>
        public List<string> NewRecipientList { get { return newRecipientList; } }

        #endregion

        /// <summary>
        /// CloseConnectionOnRejection, the response fields and a non-empty NewRecipientList do not
        /// count on their own. With only those set, this returns false.
        /// </summary>
        public bool AnyActionsToPerform()
        {
            return RejectCommand || RewriteEmail || RewriteRecipientList;
        }
    }
}
