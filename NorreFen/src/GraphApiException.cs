using System;

namespace NorreFen
{
    /// <summary>
    /// A Microsoft Graph error, carrying the HTTP status code and the Graph error code.
    /// </summary>
    public class GraphApiException : System.Exception
    {
        public int StatusCode;
        public string GraphErrorCode;

        public GraphApiException(int statusCode, string graphErrorCode, string message)
            : base(message)
        {
            StatusCode = statusCode;
            // A null Graph error code becomes empty, so comparisons against GraphErrorCode never
            // need a null check.
            GraphErrorCode = graphErrorCode ?? "";
        }
    }
}
