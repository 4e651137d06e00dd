/*
 * Turns each message the bridge sends into one line of text for the report callback. It also
 * answers the two messages that expect a reply, using properties the host program sets beforehand.
 * The constructor stores the callback before calling Register. Every handler, including the two
 * that reply, reports first, so the trace shows a request even when writing its answer throws.
 */
using System;
using System.IO;
using Autodesk.Inventor.IPC;
using Autodesk.Inventor.IPC.Utility;

namespace ExampleHost
{
    /// <summary>
    /// The host's end of the "InvWebBrowser" channel: reports each message that the bridge sends,
    /// with its arguments, and answers page queries and credential requests.
    /// </summary>
    public class HostTerm : CommTermEx
    {
        private readonly Action<string> m_report;

        /// <summary>
        /// The whole reply to every Query message, whatever its name or arguments; it starts as an
        /// empty JSON object.
        /// </summary>
        public string QueryAnswer { get; set; } = "{}";
        /// <summary>
        /// The first field of every GetAuthCredentials reply; User and Password follow it whether
        /// it is true or false.
        /// </summary>
        public bool CredentialsOk { get; set; }
        /// <summary>
        /// User and Password start empty rather than null, so an unset credential goes out as an
        /// empty string.
        /// </summary>
        public string User { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;

        public HostTerm(Action<string> report)
            : base(null) // the host sends on the channel that the connection returns
        {
            m_report = report;
            Register();
        }

        [MessageHandlerEx]
        private void TitleChanged(string key, string title) => m_report($"TitleChanged {key} {title}");
        [MessageHandlerEx]
        private void AddressChanged(string key, string url) => m_report($"AddressChanged {key} {url}");
        [MessageHandlerEx]
        private void FrameLoadStarted(string key) => m_report($"FrameLoadStarted {key}");
        [MessageHandlerEx]
        private void FrameLoadEnded(string key) => m_report($"FrameLoadEnded {key}");
        [MessageHandlerEx]
        private void NavigationStateChanged(string key, bool canGoBack, bool canGoForward) => m_report($"NavigationStateChanged {key} {canGoBack} {canGoForward}");
        [MessageHandlerEx]
        private void JavaScriptConsoleMessage(string key, string message, string source, int line) => m_report($"JavaScriptConsoleMessage {key} {message} {source} {line}");
        [MessageHandlerEx]
        private void WriteCERLog(string message) => m_report($"WriteCERLog {message}");
        [MessageHandlerEx]
        private void Command(string key, string commandName, string json) => m_report($"Command {key} {commandName} {json}");

        [MessageHandlerEx]
        private void Query(string key, string queryName, string json, BinaryWriter output)
        {
            m_report($"Query {key} {queryName} {json}");
            // The reply is this string alone; the query's name and JSON reach only the report.
            output._WriteString(QueryAnswer);
        }

        [MessageHandlerEx]
        private void GetAuthCredentials(string key, string host, string realm, int port, bool isProxy, BinaryWriter output)
        {
            m_report($"GetAuthCredentials {key} {host} {realm} {port} {isProxy}");
            // The reply's field order, flag then user then password, must match the order in which
            // the bridge reads it back.
            output.Write(CredentialsOk);
            output._WriteString(User);
            output._WriteString(Password);
        }
    }
}
