/*
 * Plain data holders for sending mail with System.Net.Mail: MailAuth carries credentials and an
 * SSL switch, MailHost a server name and port, and MailData the sender, recipients, subject, body
 * and file attachments. MailData's public constructor parses text into MailAddress and Attachment
 * objects and chains through private constructors that check for nulls and fill the lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;

namespace Minenex.Tools
{
    public class MailAuth
    {
        public string Username;
        public string Password;
        public bool UseSSL;

        public MailAuth(string sUsername, string sPassword, bool bUseSSL = false)
        {
            Username    = sUsername;
            Password    = sPassword;
            UseSSL      = bUseSSL;
        }
    }

    public class MailHost
    {
        public string Name;
        public int Port;
        public MailAuth Authentication;

        public MailHost(string sName, MailAuth pAuthentication = null)
        {
            // "host:587" is split at the first colon into Name "host" and Port 587. A non-numeric
            // remainder throws ArgumentException; this includes "a:b:c", whose remainder is "b:c".
            // Without a colon, the port is 25.
            if( sName.Contains(":") )
            {
                string[] pData    = sName.Split(new char[]{ ':' }, 2);

                Name    = pData[0];
                if( ! int.TryParse(pData[1], out Port) ) throw new ArgumentException(string.Format("Not a valid port number: {0}", pData[1]));
            }
            else
            {
                Name    = sName;
                Port    = 25;
            }

            Authentication  = pAuthentication;
        }

        public MailHost(string sName, int iPort = 25, MailAuth pAuthentication = null)
        {
            Name        = sName;
            Port        = iPort;
            Authentication = pAuthentication;
        }
    }

    public class MailData
    {
        public MailAddress From;
        public List<MailAddress> To = new List<MailAddress>();
        public string Subject;
        public string Content;
        public List<Attachment> Attachments = new List<Attachment>();

        /// <summary>
        /// Recipients are split on commas and semicolons and parsed one by one; an empty piece, as
        /// from a trailing ";", reaches MailAddress as an empty string, which it rejects with an
        /// exception.
        /// </summary>
        public MailData(string sFrom, string sTo, string sSubject, string sContent, IEnumerable<string> pAttachments = null) : this(
            ParseMailAddress(sFrom),
            sTo.Split(new char[]{ ',', ';' }).Select(x => ParseMailAddress(x)),
            sSubject,
            sContent,
            pAttachments != null ? pAttachments.Select(x => ParseAttachment(x)) : null
        ) {}

        /// <summary>
        /// Wraps the single recipient in a one-element array and forwards to the list constructor.
        /// </summary>
        private MailData(MailAddress pFrom, MailAddress pTo, string sSubject, string sContent, IEnumerable<Attachment> pAttachments) : this(
            pFrom,
            new MailAddress[]{ pTo },
            sSubject,
            sContent,
            pAttachments
        ) {}

        /// <summary>
        /// The Select calls are deferred, so recipient and attachment parsing actually runs inside
        /// AddRange here, after the null checks; the sender was already parsed when the arguments
        /// were evaluated.
        /// </summary>
        private MailData(MailAddress pFrom, IEnumerable<MailAddress> pTo, string sSubject, string sContent, IEnumerable<Attachment> pAttachments)
        {
            if( pFrom == null ) throw new ArgumentNullException("pFrom");
            if( pTo == null ) throw new ArgumentNullException("pTo");

            From        = pFrom;
            To.AddRange(pTo);
            Subject     = sSubject;
            Content     = sContent;
            if( pAttachments != null) Attachments.AddRange(pAttachments);
        }

        private static MailAddress ParseMailAddress(string sData)
        {
            string sAddress     = sData.Trim();
            string sDisplayName = null;
            
            // Text of the form "Name <address>" is split at the first '<': the part before it
            // becomes the display name, and the closing '>' is cut off. Any other text is used
            // whole as the address, with no display name.
            if( sAddress.Contains("<") && sAddress.EndsWith(">") )
            {
                string[] sTemp  = sAddress.Split(new char[]{ '<' }, 2);

                sDisplayName    = sTemp[0].Trim();
                sAddress        = sTemp[1].Trim();
                sAddress        = sAddress.Substring(0, sAddress.Length - 1);
            }

            return new MailAddress(sAddress, sDisplayName);
        }

        private static Attachment ParseAttachment(string sData)
        {
            return new Attachment(sData.Trim());
        }
    }
}
