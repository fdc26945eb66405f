/*
 * Event arguments naming the scan type when a scan has finished enumerating, and the disconnect
 * result.
 */
using System;
using BRIROZA_SCHEMA;

namespace TELRELOR.DeviceCommunication.Discovery
{
    public class ScanFinishedEventArgs : EventArgs
    {
        public int ScanType { get; set; }
    }

    public class DisconnectFromDiveComputerResult : Result
    {
    }
}
