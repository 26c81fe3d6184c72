/*
 * Signature kinds as flags; NewMail and ReplyMail combined give 3.
 */
using System;

namespace OutlookAgentLib
{
    [Flags]
    public enum SignatureType
    {
        Unknown = 0,
        NewMail = 1 << 0,
        ReplyMail = 1 << 1
    }
}
