/*
 * Exception thrown when a certutil run exits with a nonzero code; it keeps the argument string
 * that was run and puts it, on its own line, before the error message.
 */
using System;

namespace RALNONO.Common.Cryptography
{
    public class CertUtilException : Exception
    {
        private string command;

        internal CertUtilException(string command, string message) : base(message)
        {
            this.command = command;
        }

        public string Command
        {
            get { return command; }
        }

        public override string Message
        {
            get { return command + Environment.NewLine + base.Message; }
        }
    }
}
