using System;

namespace ValroLor
{
    public sealed class MailException : Exception
    {
        public readonly MailFailure Kind;
        /// What the server said back: often the only way to tell a filtered message
        /// (a 554 for content, a 550 from a blacklist) from ordinary code trouble.
        public readonly string ServerReply;

        public MailException(MailFailure kind, string message, string serverReply) : base(message)
        {
            Kind = kind;
            // ServerReply is never null; it is empty when the failure did not come from a server
            // reply.
            ServerReply = serverReply ?? "";
        }

        public MailException(MailFailure kind, string message, Exception inner) : base(message, inner)
        {
            Kind = kind;
            ServerReply = "";
        }
    }
}
