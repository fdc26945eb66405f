namespace BRIROZA_SCHEMA.NamedEvent
{
    /// <summary>
    /// An event written in JSON mode. It carries an EventName and no ReceiptNumber.
    /// </summary>
    public class NamedEventWithPayload<T>
    {
        public string EventName { get; set; }
        public T Payload { get; set; }
    }
}
