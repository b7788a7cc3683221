/*
 * Test helpers that play the reset client against the running password-reset SOAP service and hold
 * the answers enrolled in the test store. Client builds a proxy with its own cookie container, so
 * one proxy is one server session. Start opens a session with that proxy, then Answer, State and
 * Finish continue it in that order. Two Listener instances are created during the class's static
 * initialization; each runs a background thread that stores SMTP message bodies or syslog
 * datagrams for tests to poll with WaitFor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Tests.ResetSvc;
using Xunit;

namespace Tests.Server
{
    /// <summary>
    /// Drives the running PasswordReset web service as the reset client does (a proxy keeping the
    /// session cookie), and knows the answers of the test store (tests/Server/Store).
    /// </summary>
    public static class Server
    {
        /// <summary>
        /// Port base for every test endpoint: the web service sits on Base, mail on Base+2 and
        /// syslog on Base+3. An unset variable gives 8080; a non-numeric value makes int.Parse
        /// throw during type initialization.
        /// </summary>
        public static readonly int Base = int.Parse(Environment.GetEnvironmentVariable("SSPR_PORT_BASE") ?? "8080");

        /// <summary>
        /// The answers enrolled in the test store, by question.
        /// </summary>
        private static readonly Dictionary<Guid, string> m_answers = new Dictionary<Guid, string>
        {
            { new Guid("11111111-1111-1111-1111-111111111111"), "BLUE" },
            { new Guid("22222222-2222-2222-2222-222222222222"), "Paris" },
            { new Guid("33333333-3333-3333-3333-333333333333"), "rex" },
            { new Guid("44444444-4444-4444-4444-444444444444"), "pizza" },
        };

        /// <summary>
        /// Each call returns a fresh proxy with a fresh CookieContainer, so two proxies never share
        /// a reset session.
        /// </summary>
        public static PasswordReset Client()
        {
            PasswordReset client = new PasswordReset();
            client.Url = "http://127.0.0.1:" + Base + "/webservices/PasswordReset.asmx";
            // Without a container the proxy would drop the session cookie, and every later call
            // would start without the session Start opened.
            client.CookieContainer = new CookieContainer();
            return client;
        }

        public static PasswordReset Start(string user)
        {
            PasswordReset client = Client();
            // Opens the session for the given label from the loopback address; the returned proxy
            // carries that session for Answer, State and Finish.
            ResetOperationResult result = client.resetPasswordStart(new ResetStartRequest { Label = user, IPAddress = "127.0.0.1" });
            // On failure the service's ResultInfo text becomes the assertion message.
            Assert.True(result.Succeeded, result.ResultInfo);
            return client;
        }

        /// <summary>
        /// Gets the next question and answers it rightly or wrongly (or skips it); returns it.
        /// </summary>
        public static SystemQuestion Answer(PasswordReset client, bool right, bool skip = false)
        {
            // An empty request asks for whichever question the session serves next.
            ResetOperationResult next = client.resetUserQuestion(new ResetNextQuestionRequest());
            Assert.True(next.Succeeded, next.ResultInfo);
            // The cast assumes the service put a SystemQuestion in Item; any other type throws
            // InvalidCastException.
            SystemQuestion question = (SystemQuestion)next.Item;
            // The right answer is looked up by the question's GUID, so a question missing from
            // m_answers throws KeyNotFoundException; a wrong answer is always the literal "wrong".
            string answer = right ? m_answers[question.GUID] : "wrong";
            // The answer text is sent even when skip is true; only the service decides what Skip
            // does with it.
            ResetOperationResult result = client.resetUserAnswer(new ResetAnswerQuestionRequest { Answer = answer, Skip = skip });
            Assert.True(result.Succeeded, result.ResultInfo);
            return question;
        }

        public static ResetState State(PasswordReset client)
        {
            ResetOperationResult result = client.resetUserStatus();
            // A failed status call is reported as NotStarted, so callers cannot tell a service
            // error from a missing session.
            return result.Succeeded ? ((ResetSessionData)result.Item).ResetInterviewState : ResetState.NotStarted;
        }

        public static ResetOperationResult Finish(PasswordReset client, string password, bool unlockOnly = false)
        {
            // The result is returned without an assertion so tests can check failures and error
            // codes themselves.
            return client.resetUserFinish(new ResetFinishRequest { NewPassword = password, UnlockAccountOnly = unlockOnly });
        }

        /// <summary>
        /// The store's file as the service wrote it (scripts/test sets SSPR_STORE).
        /// </summary>
        public static string StoreFile(string name)
        {
            // SSPR_STORE must be set: Path.Combine throws ArgumentNullException when the variable
            // is missing.
            return Path.Combine(Environment.GetEnvironmentVariable("SSPR_STORE"), name);
        }

        public static bool LogonUser(string domain, string user, string password)
        {
            IntPtr token = IntPtr.Zero;
            // Only the boolean outcome of the unmanaged LogonUser call is returned; the token
            // filled in through ref is not used further.
            return UnManagedWindowsSDK.UnManagedWindowsFunctions.LogonUser(user, domain, password, 2, 0, ref token);
        }

        /// <summary>
        /// A test SMTP server on BASE+2 and a syslog listener on BASE+3 that keep what they receive.
        /// </summary>
        public static readonly Listener Mail = new Listener(Base + 2, true);
        /// <summary>
        /// Both listeners are static and so start when the class initializes, alongside Base, and
        /// serve for the rest of the process.
        /// </summary>
        public static readonly Listener Syslog = new Listener(Base + 3, false);
    }

    /// <summary>
    /// Collects every text received on one loopback port, in arrival order, for tests to search.
    /// </summary>
    public class Listener
    {
        /// <summary>
        /// Shared by the listener thread, which adds, and test threads, which search; both lock the
        /// list itself, and entries are never removed.
        /// </summary>
        private readonly List<string> m_received = new List<string>();

        /// <summary>
        /// The thread starts at once and binds the port on that thread; only IOException is caught
        /// there, which ends the thread quietly.
        /// </summary>
        public Listener(int port, bool smtp)
        {
            // The runner's exit aborts a listener in the middle of a read: that ends it quietly.
            Thread thread = new Thread(() => { try { if (smtp) ServeSmtp(port); else ServeSyslog(port); } catch (IOException) { } });
            // A background thread does not keep the test process alive after the runner finishes.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Waits up to ten seconds for a message holding the text and returns it, or null.
        /// </summary>
        public string WaitFor(string text)
        {
            // 100 rounds of 100 ms gives the ten seconds of the summary; a message already
            // received is returned before the first sleep.
            for (int i = 0; i < 100; i++)
            {
                lock (m_received)
                {
                    // The first message, in arrival order, containing the text as a substring
                    // wins; since nothing is removed, a message from an earlier test can match
                    // too.
                    string found = m_received.Find(m => m.Contains(text));
                    if (found != null)
                        return found;
                }
                // The sleep is outside the lock so the listener thread can add messages meanwhile.
                Thread.Sleep(100);
            }
            return null;
        }

        private void ServeSyslog(int port)
        {
            // Bound to loopback only; each datagram is one message, decoded as UTF-8 with no
            // framing.
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port)))
            {
                // Receive fills in the sender's endpoint; the value is not used.
                IPEndPoint from = null;
                while (true)
                {
                    string message = Encoding.UTF8.GetString(udp.Receive(ref from));
                    lock (m_received) m_received.Add(message);
                }
            }
        }

        private void ServeSmtp(int port)
        {
            // Connections are served one at a time: the next one is accepted only after the
            // current one ends.
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            while (true)
            {
                // Disposing the TcpClient closes the stream shared by the reader and writer, which
                // are not disposed on their own.
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    StreamReader reader = new StreamReader(client.GetStream());
                    // AutoFlush sends each reply immediately, and CRLF is the SMTP line ending;
                    // without it a client would wait for replies still sitting in the buffer.
                    StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                    // Greeting sent before reading so the client can begin its dialogue.
                    writer.WriteLine("220 test");
                    // Null means command mode; a builder means the body after DATA is being
                    // collected.
                    StringBuilder data = null;
                    string line;
                    // A null line means the client closed the connection; a body still being
                    // collected is then dropped.
                    while ((line = reader.ReadLine()) != null)
                    {
                        // While collecting, every line except a lone "." goes into the body,
                        // including lines that look like commands.
                        if (data != null && line != ".")
                            data.AppendLine(line);
                        else if (data != null)
                        {
                            // The stored body excludes the terminating "." line; each line ends
                            // with Environment.NewLine as AppendLine writes it.
                            lock (m_received) m_received.Add(data.ToString());
                            data = null;
                            // The 250 reply goes out only after the body is stored, so a sender
                            // that has seen it can find the message at once.
                            writer.WriteLine("250 ok");
                        }
                        else if (line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase))
                        {
                            // DATA is matched as a case-insensitive prefix; the 354 reply tells
                            // the client to send the body.
                            data = new StringBuilder();
                            writer.WriteLine("354 go on");
                        }
                        else if (line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase))
                        {
                            writer.WriteLine("221 bye");
                            // Leaving the loop disposes the client, and the outer loop goes back
                            // to accepting; any other command line, such as a greeting or an
                            // envelope command, gets the plain 250 reply.
                            break;
                        }
                        else
                            writer.WriteLine("250 ok");
                    }
                }
            }
        }
    }
}
