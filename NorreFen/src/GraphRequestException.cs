using System;

namespace NorreFen
{
    /// <summary>
    /// Thrown when a Microsoft Graph request fails.
    /// </summary>
    public class GraphRequestException : Exception
    {
        public GraphRequestException(string message) : base(message) { }
        /// <summary>
        /// Keeps the underlying failure as InnerException for diagnosis.
        /// </summary>
        public GraphRequestException(string message, Exception inner) : base(message, inner) { }
    }
}
