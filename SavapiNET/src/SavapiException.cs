using System;

namespace SavapiNET
{
    // exception class that holds Status code
    public class SavapiException : Exception
    {

        /// <summary>
        /// Keeps the custom message, because Message is overridden and the base message is never
        /// set.
        /// </summary>
        private string message;

        // constructors
        public SavapiException(Status status)
        {
            this.Code = status;
            message = "Status: " + status.ToString();
        }

        public SavapiException(string message,Status status)
        {
            this.Code = status;
            // No separator is added, so the result reads like "textStatus: X".
            this.message = message + "Status: " + status.ToString();
        }
        // wrapper for access to custom message
        public override string Message
        {
            get { return message; }
        }

        // wrapper for access to Status code values
        public Status Code { get; set; }
    }
}
