namespace NorreFen
{
    /// <summary>
    /// Exchange mailbox message delta.
    /// </summary>
    public class ExchangeInformation
    {
        /// <summary>
        /// Item exchange ID.
        /// </summary>
        public string exchangeId;

        /// <summary>
        /// Email read status.
        /// </summary>
        public bool read;

        /// <summary>
        /// Email message ID.
        /// </summary>
        public string mailId = "";

        /// <summary>
        /// Create object with item exchange ID and email read status.
        /// </summary>
        /// <param name="_exchangeId">Item Exchange ID</param>
        /// <param name="_read">Item Read Status</param>
        public ExchangeInformation(string _exchangeId, bool _read)
        {
            // This overload leaves mailId at its empty-string default, so callers can read it
            // without a null check.
            exchangeId = _exchangeId;
            read = _read;
        }

        /// <summary>
        /// Create object with item exchange ID, email read status, and email internet message ID.
        /// </summary>
        /// <param name="_exchangeId">Item Exchange ID</param>
        /// <param name="_read">Item Read Status</param>
        /// <param name="_mailId">Email Internet Message ID</param>
        public ExchangeInformation(string _exchangeId, bool _read, string _mailId)
        {
            // mailId is taken as given and may be null here, unlike the two-argument overload.
            exchangeId = _exchangeId;
            read = _read;
            mailId = _mailId;
        }
    }
}
