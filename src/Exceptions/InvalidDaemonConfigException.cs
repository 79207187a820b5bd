/*
 * Builds the invalid-daemon-configuration exception by putting the resource text before one
 * message or a numbered list. It derives from NoDaemonConfigException, so StopDaemon is set to
 * true.
 */
using Briraria.Platform.Daemon.Properties;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Briraria.Platform.Daemon.Exceptions
{
    public class InvalidDaemonConfigException : NoDaemonConfigException
    {
        public InvalidDaemonConfigException() : base(Resources.DaemonInvalidParams) { }
        public InvalidDaemonConfigException(string message) : base($"{Resources.DaemonInvalidParams} {message.TrimEnd('.')}.") { }

        public InvalidDaemonConfigException(IEnumerable<string> messages) : base($"{Resources.DaemonInvalidParams}{FormatArrayMessage(messages)}") { }

        private static string FormatArrayMessage(IEnumerable<string> messages)
        {
            // With zero or one message, the text stays inline with its trailing periods cut to
            // one. "bad port.." gives " bad port.", and no messages gives " .".
            if (messages.Count() <= 1)
                return $" {messages.FirstOrDefault()?.TrimEnd('.')}.";
            int i = 1;
            // Two or more messages become numbered lines: ["a.", "b"] gives a newline, "1. a.", a
            // newline, then "2. b.".
            return Environment.NewLine + string.Join(Environment.NewLine, messages.Select((s) => $"{i++}. {s.TrimEnd('.')}."));
        }
    }
}
