/*
 * Event data that carries one text message, fixed at construction.
 */
using System;

namespace SolriNix.Common
{
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(String message)
        {
            this.Message = message;
        }

        public String Message { get; private set; }
    }
}
