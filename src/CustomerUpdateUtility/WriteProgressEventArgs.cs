/*
 * Byte counts reported through AtlasSerial's WriteProgress event during transfers.
 */
using System;

namespace CustomerUpdateUtility
{
    public class WriteProgressEventArgs : EventArgs
    {
        public int BytesWritten { get; set; }
        public int BytesTotal { get; set; }
    }
}
