/*
 * Sends mail over SMTP, either blocking, on a thread-pool task, or as a try-variant that returns
 * false. A MailData is first turned into a MailMessage, and every path ends in InternalSend.
 * InternalSend configures a new SmtpClient, registers a certificate check, sends, and then always
 * runs PostMailSend. PostMailSend unregisters the check, raises the static events and disposes
 * both the client and the message.
 */
using Minenex.Tools.Extensions;
using System;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;


namespace Minenex.Tools
{
    public static class Mail
    {
        #region constants ////////////////////////////////////////////////////////////////////
        /// <summary>
        /// The no-op initial handlers let the events be raised without null checks even when nobody
        /// has subscribed.
        /// </summary>
        public static event Action<Boolean, Exception> TransmitCompleted = (a, b) => { };
        public static event Action TransmitSucceeded = () => { };
        public static event Action<Exception> TransmitFailed = (a) => { };
        #endregion


        #region members //////////////////////////////////////////////////////////////////////
        #endregion


        #region structs //////////////////////////////////////////////////////////////////////
        #endregion


        #region classes //////////////////////////////////////////////////////////////////////
        #endregion


        #region methods //////////////////////////////////////////////////////////////////////
        /// <summary>
        /// ConvertToMessage runs on the caller's thread before Task.Run, so bad MailData throws at
        /// once, while send failures surface through the returned task.
        /// </summary>
        public static Task SendAsync(MailHost pHost, MailData pData)
        {
            return Task.Run(() => InternalSend(pHost, ConvertToMessage(pData)));
        }

        public static void Send(MailHost pHost, MailData pData)
        {
            InternalSend(pHost, ConvertToMessage(pData));
        }

        public static Boolean TrySend(MailHost pHost, MailData pData)
        {
            return InternalTrySend(pHost, ConvertToMessage(pData));
        }

        public static Task SendAsync(MailHost pHost, MailMessage pMessage)
        {
            return Task.Run(() => InternalSend(pHost, pMessage));
        }

        public static void Send(MailHost pHost, MailMessage pMessage)
        {
            InternalSend(pHost, pMessage);
        }

        public static Boolean TrySend(MailHost pHost, MailMessage pMessage)
        {
            return InternalTrySend(pHost, pMessage);
        }

        /// <summary>
        /// Copies sender, recipients, subject, body and attachments; a null To or Attachments
        /// throws in the foreach. Subject and body are marked UTF-8.
        /// </summary>
        private static MailMessage ConvertToMessage(MailData pData)
        {
            MailMessage result = new MailMessage();
            result.From = pData.From;
            foreach (var address in pData.To)
                result.To.Add(address);
            result.SubjectEncoding = Encoding.UTF8;
            result.BodyEncoding = Encoding.UTF8;
            result.Subject = pData.Subject;
            result.Body = pData.Content;
            foreach (var attach in pData.Attachments)
                result.Attachments.Add(attach);
            return result;
        }

        private static Boolean InternalTrySend(MailHost pHost, MailMessage pMessage)
        {
            try
            {
                InternalSend(pHost, pMessage);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The message is disposed after every attempt, successful or not, so a MailMessage passed
        /// in cannot be reused and its attachments are disposed with it. The argument checks run
        /// before the try block, so they raise no events.
        /// </summary>
        private static void InternalSend(MailHost pHost, MailMessage pMessage)
        {
            if (pHost == null) throw new ArgumentNullException(nameof(pHost));
            if (pMessage == null) throw new ArgumentNullException(nameof(pMessage));

            var smtpClient = new SmtpClient();
            try
            {
                smtpClient.Host = pHost.Name;
                // A port of zero or less leaves SmtpClient's default port in place.
                if (pHost.Port > 0) smtpClient.Port = pHost.Port;
                smtpClient.Credentials = null;
                // Without Authentication no credentials are sent and EnableSsl stays at its
                // default.
                if (pHost.Authentication != null)
                {
                    smtpClient.UseDefaultCredentials = false;
                    smtpClient.EnableSsl = pHost.Authentication.UseSSL;
                    smtpClient.Credentials = new NetworkCredential(pHost.Authentication.Username, pHost.Authentication.Password);
                }
                // Thirty seconds for the synchronous Send call.
                smtpClient.Timeout = 30000; // milliseconds

                PreMailSend(smtpClient, pMessage);
                smtpClient.Send(pMessage);
                PostMailSend(smtpClient, pMessage, null);
            }
            catch (Exception ex)
            {
                PostMailSend(smtpClient, pMessage, ex);
                // The original exception is rethrown after cleanup and event notification.
                throw;
            }
        }

        private static void PreMailSend(SmtpClient pSmtpClient, MailMessage pMessage)
        {
            // The ServicePointManager callback is process-wide. It is added here and removed in
            // PostMailSend, so the two must stay paired on every path.
            ServicePointManager.ServerCertificateValidationCallback += MailServerValidation;
        }

        private static void PostMailSend(SmtpClient pSmtpClient, MailMessage pMessage, Exception pException)
        {
            ServicePointManager.ServerCertificateValidationCallback -= MailServerValidation;

            // Handler exceptions are swallowed so they cannot replace the outcome of the send. The
            // specific event fires first, then TransmitCompleted.
            try
            {
                if (pException == null) 
                    TransmitSucceeded();
                else
                    TransmitFailed(pException);
            }
            catch (Exception)
            {
            }

            try
            {
                var success = pException == null;
                TransmitCompleted(success, pException);
            }
            catch (Exception)
            {
            }

            if (pSmtpClient != null)
            {
                pSmtpClient.Dispose();
            }

            if (pMessage != null)
            {
                pMessage.Dispose();
            }
        }

        /// <summary>
        /// Accepts the server certificate only when there are no SSL policy errors.
        /// </summary>
        private static Boolean MailServerValidation(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        private static String FMT(String sMessage)
        {
            return String.Format("Email: {0}", sMessage);
        }
        #endregion
    }
}
