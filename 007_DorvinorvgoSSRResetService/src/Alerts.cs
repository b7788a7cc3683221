/*
 * Defines the flag sets that choose which events raise e-mail alerts or syslog messages, the
 * stored e-mail alert settings, and a sender that writes events to syslog. On each call,
 * Syslog.Send reads the service's syslog host, port and filter. It then formats a BSD-style syslog
 * line, encodes it as UTF-8 and sends it as a single UDP datagram. It stops silently when no host
 * is set or the filter rejects the event.
 */
using System;
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace Dorvinor.vgoSSR.ResetService
{
    /// <summary>
    /// The events that send an e-mail alert.
    /// </summary>
    [Flags]
    public enum EmailAlertTriggers
    {
        /// <summary>
        /// The values are powers of two so they can be combined with |, and None (zero) selects no
        /// event.
        /// </summary>
        None = 0,
        UserResetSuccess = 1,
        UserResetFail = 2,
        UserLockedOut = 4
    }

    /// <summary>
    /// The e-mail alert settings, kept as one row of the store's configuration.
    /// </summary>
    public class EmailAlerts
    {
        private bool m_bEnabled = false;
        /// <summary>
        /// The administrator and the user each have their own set of triggers, and both are empty
        /// by default.
        /// </summary>
        private EmailAlertTriggers m_nAdminTriggers = EmailAlertTriggers.None;
        private EmailAlertTriggers m_nUserTriggers = EmailAlertTriggers.None;
        private string m_szMailServer = string.Empty;
        /// <summary>
        /// 25 is the standard SMTP port.
        /// </summary>
        private int m_nMailServerPort = 25;
        private string m_szFromAddress = string.Empty;
        private string m_szToAddress = string.Empty;
        private string m_szAdminName = string.Empty;

        /// <summary>
        /// The master switch over every trigger.
        /// </summary>
        public bool Enabled
        {
            get { return m_bEnabled; }
            set { m_bEnabled = value; }
        }

        public EmailAlertTriggers AdminTriggers
        {
            get { return m_nAdminTriggers; }
            set { m_nAdminTriggers = value; }
        }

        public EmailAlertTriggers UserTriggers
        {
            get { return m_nUserTriggers; }
            set { m_nUserTriggers = value; }
        }

        /// <summary>
        /// The SMTP server's host.
        /// </summary>
        public string MailServer
        {
            get { return m_szMailServer; }
            set { m_szMailServer = value; }
        }

        public int MailServerPort
        {
            get { return m_nMailServerPort; }
            set { m_nMailServerPort = value; }
        }

        public string FromAddress
        {
            get { return m_szFromAddress; }
            set { m_szFromAddress = value; }
        }

        /// <summary>
        /// The administrator's address.
        /// </summary>
        public string ToAddress
        {
            get { return m_szToAddress; }
            set { m_szToAddress = value; }
        }

        public string AdminName
        {
            get { return m_szAdminName; }
            set { m_szAdminName = value; }
        }
    }

    /// <summary>
    /// The events that can be sent to syslog.
    /// </summary>
    [Flags]
    public enum LogFilter
    {
        /// <summary>
        /// An event sent with None passes any filter, because x &amp; 0 == 0, so it goes out
        /// whenever a server is set.
        /// </summary>
        None = 0,
        ResetStart = 1,
        ResetSuccess = 2,
        ResetFail = 4,
        ResetCancel = 8,
        ResetLockedOut = 16
    }

    /// <summary>
    /// Sends the service's events as UDP syslog datagrams to the host and port of the service
    /// parameters, when their filter selects the event. Sending never throws.
    /// </summary>
    public static class Syslog
    {
        /// <summary>
        /// Syslog numbers the auth facility 4. The priority is facility * 8 + severity, so info is
        /// 4*8+6 = 38 and warning is 4*8+4 = 36.
        /// </summary>
        private const int FACILITY_AUTH = 4;
        private const int SEVERITY_WARNING = 4;
        private const int SEVERITY_INFO = 6;

        public static void SendInfo(string message, LogFilter filter)
        {
            Send(SEVERITY_INFO, message, filter);
        }

        public static void SendWarning(string message, LogFilter filter)
        {
            Send(SEVERITY_WARNING, message, filter);
        }

        private static void Send(int severity, string message, LogFilter filter)
        {
            // The try also covers reading the parameters, so a missing service or bad settings
            // drop the message instead of failing the caller.
            try
            {
                // The parameters are read again on every send, so changed settings apply to the
                // next event.
                ResetServiceParameters parameters = Service.getResetService().ServiceParameters;
                // Every bit of the event's filter must be set in SyslogFilter. With SyslogFilter
                // 20 (ResetFail|ResetLockedOut), ResetFail (4) gives 20&4 = 4 and is sent, while
                // ResetStart (1) gives 0 and is skipped.
                if (string.IsNullOrEmpty(parameters.SyslogServer) || (parameters.SyslogFilter & filter) != filter)
                {
                    return;
                }

                DateTime now = DateTime.Now;
                // An example line is "<38>Mar  5 14:03:09 HOST SSPR: text". {2,2} right-aligns the
                // day in two characters, and the invariant culture keeps the month abbreviation in
                // English.
                string szPacket = string.Format(CultureInfo.InvariantCulture, "<{0}>{1} {2,2} {3:HH:mm:ss} {4} SSPR: {5}",
                    FACILITY_AUTH * 8 + severity, now.ToString("MMM", CultureInfo.InvariantCulture), now.Day, now,
                    Environment.MachineName, message);
                byte[] arrPacket = Encoding.UTF8.GetBytes(szPacket);
                // Each message gets its own client, which is disposed after the send. UDP gives no
                // confirmation that the message arrived.
                using (UdpClient client = new UdpClient())
                {
                    client.Send(arrPacket, arrPacket.Length, parameters.SyslogServer, parameters.SyslogPort);
                }
            }
            catch
            {
            }
        }
    }
}
