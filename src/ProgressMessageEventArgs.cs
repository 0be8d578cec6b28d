/*
 * Event data carrying a progress percentage and a text message.
 */
using System;

namespace VSS2VCS
{
    public class ProgressMessageEventArgs : EventArgs
    {
        public double Percentage;
        public string Message;
    }
}
