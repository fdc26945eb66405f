namespace BRIROZA_SCHEMA
{
    /// <summary>
    /// The outcome every operation reports. Each result type adds its own data to it.
    /// </summary>
    public class Result
    {
        public bool Success { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
