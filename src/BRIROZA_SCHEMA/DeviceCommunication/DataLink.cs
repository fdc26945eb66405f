/*
 * Send and read outcomes for a link; a read also carries its data.
 */
namespace BRIROZA_SCHEMA.DeviceCommunication.DataLink
{
    public class DataLinkSendResult : Result
    {
    }

    public class DataLinkReadResult<T> : Result
    {
        public T Data { get; set; }
    }
}
