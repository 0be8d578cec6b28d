/*
 * Event data holding one text message, set through the constructor.
 */
using System;

namespace VSS2VCS
{
    public class StringMessageEventArgs : EventArgs
    {
        public string Message;
        public StringMessageEventArgs(string instr_Message)
        {
            Message = instr_Message;

        }
    }
}
