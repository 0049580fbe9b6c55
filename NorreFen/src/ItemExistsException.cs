using System;

namespace NorreFen
{
    /// <summary>
    /// An exception that correponds to the exchange service error "ErrorItemExists".
    /// </summary>
    public class ItemExistsException: System.Exception
    {
        /// <summary>
        /// Item exchange ID.
        /// </summary>
        public string exchangeId;
        /// <summary>
        /// Item read status.
        /// </summary>
        public bool isRead;

        /// <summary>
        /// Create an item exists exception.
        /// </summary>
        /// <param name="message">Error message</param>
        /// <param name="exId">Item Exchange ID</param>
        /// <param name="read">Item Read Status</param>
        public ItemExistsException(string message, string exId, bool read)
            : base(message)
        {
            // The item's ID and read status travel with the error so the catcher can act on the
            // existing item without another lookup.
            exchangeId = exId;
            isRead = read;
        }
    }
}
