using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Globalization;

namespace SymeZa.AirTunes.Net
{
    /// <summary>
    /// Represents an RTSP server exception.
    /// </summary>
    [Serializable()]
	public class RtspException : Exception
    {
        /// <summary>
        /// The message-only constructors leave these fields at their defaults, so StatusCode is 0
        /// and ReasonPhrase is null for those exceptions.
        /// </summary>
        int mStatusCode;
		string mReasonPhrase;
		string mRequestMethod;

		/// <summary>
		/// Initializes a new instance of the RtspException class.
		/// </summary>
		public RtspException()
		{
            // An empty reason rather than null, so Message reads "Reason )" instead of leaving a
            // blank from a null argument.
            mStatusCode = 0;
            mReasonPhrase = "";
			mRequestMethod = null;
		}

		/// <summary>
		/// Initializes a new instance of the RtspException class using the provided
		/// error message.
		/// </summary>
		/// <param name="message">The error message that explains the reason for the exception.</param>
		public RtspException(String message)
			: base(message)
		{ }

		/// <summary>
		/// Initializes a new instance of the RtspException class using the provided
		/// error message and inner exception reference.
		/// </summary>
		/// <param name="message">The error message the explains the reason for the exception.</param>
		/// <param name="innerException">
		/// A reference to an inner exception. 
		/// </param>
		public RtspException(String message, Exception innerException)
			: base(message, innerException)
		{ }

		
		/// <summary>
		/// Creates a new instance of RtspException
		/// </summary>
		/// <param name="info">Serialization info</param>
		/// <param name="context">Streaming context</param>
		protected RtspException(SerializationInfo info, StreamingContext context): base(info, context)
		{ }

        /// <summary>
        /// Initialize a new instance of the RtspException using the status code
        /// and reason phrase.
        /// </summary>
        /// <param name="statusCode">RTSP status code</param>
        /// <param name="reasonPhrase">RTSP status reason phrase</param>
        public RtspException(int statusCode, string reasonPhrase)
        { mStatusCode = statusCode; mReasonPhrase = reasonPhrase; }

        /// <summary>
        /// Initialize a new instance of the RtspException using the information
        /// contained in the request and response.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="response"></param>
        internal RtspException(Request request, Response response)
        {
            // Status code and reason phrase are read from the response when the exception is
            // built, so later changes to the response do not reach the exception.
            mStatusCode = response.StatusCode;
            mReasonPhrase = response.ReasonPharse;
			// The request method is kept so a caller can tell which RTSP request got the failing
			// status.
			mRequestMethod = request.Method;
        }

        /// <summary>
        /// Gets or sets the RTSP status code returned by the remote server.
        /// </summary>
        public int StatusCode { get { return mStatusCode; } set { mStatusCode = value; } }

        /// <summary>
        /// Gets or sets the RTSP status reason phrase returned by the remote server.
        /// </summary>
		public string ReasonPhrase { get { return mReasonPhrase; } set { mReasonPhrase = value; } }

		/// <summary>
		/// Gets or sets the RTSP request the resulted in this exception.
		/// </summary>
		public string RequestMethod { get { return mRequestMethod; } set { mRequestMethod = value; } }

		/// <summary>
		/// Gets a message for the current RTSP exception.
		/// </summary>
		public override string Message
		{
			// Message is built from StatusCode and ReasonPhrase, unless the exception was made
			// from a message string only, in which case that text is returned.
			get
			{
				if (mStatusCode == 0 && mReasonPhrase == null)
					return base.Message;
				// With status 453 and reason "Not Enough Bandwidth" this gives "(Code: 453, Reason
				// Not Enough Bandwidth)". CurrentCulture is used because the text is shown to the
				// user.
				return String.Format(CultureInfo.CurrentCulture, "Airfoil received an unexpected status code (Code: {0}, Reason {1}).", StatusCode, ReasonPhrase);
			}
		}
	}

	/// <summary>
	/// Represents an RTSP server auth exception.
	/// </summary>
    [Serializable()]
    public class RtspAuthorizationException : RtspException
    {
        /// <summary>
        /// Internal because Request and Response are assembly types. Status, reason and method are
        /// still filled in even though Message below ignores them.
        /// </summary>
        internal RtspAuthorizationException(Request request, Response response) : 
            base(request, response) {}

        /// <summary>
        /// except
        /// </summary>
        public RtspAuthorizationException()
        { }
        /// <summary>
        /// except
        /// </summary>
        public RtspAuthorizationException(String message) : base(message)
        { }

        /// <summary>
        /// msg
        /// </summary>
        public RtspAuthorizationException(String message, Exception innerException) : 
            base(message, innerException)
        { }

        /// <summary>
        /// serial
        /// </summary>
        protected RtspAuthorizationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

		/// <summary>
		/// Message.
		/// </summary>
		public override string Message
		{
			get
			{
                // A fixed user-facing text whatever the status code or reason. StatusCode and
                // ReasonPhrase stay available for logging.
                return "The password you entered for the remote speaker was incorrect.";
			}
		}
	}

	/// <summary>
	/// Represents an SymeZa.AirTunes.Net server exception that occurs when an endpoint is already in use.
	/// </summary>
	[Serializable()]
	public class RtspAlreadyInUseException : RtspException
	{
		internal RtspAlreadyInUseException(Request request, Response response)
			: base(request, response)
		{ }

		/// <summary>
		/// Constructor
		/// </summary>
		public RtspAlreadyInUseException() { }
		/// <summary>
		/// Constructor
		/// </summary>
		public RtspAlreadyInUseException(String message) : base(message) {}
		/// <summary>
		/// Constructor
		/// </summary>
		public RtspAlreadyInUseException(String message, Exception innerException) : 
			base(message, innerException) {}
		/// <summary>
		/// Serialization constructor
		/// </summary>
		protected RtspAlreadyInUseException(SerializationInfo info, StreamingContext context) : 
			base(info, context) {}

		/// <summary>
		/// Message.
		/// </summary>
		public override string Message
		{
			get
			{
                // A fixed user-facing text. The status details are kept only in the inherited
                // properties.
                return "The remote speaker is currently being used by someone else.";
			}
		}
	}

	/// <summary>
	/// Represents an SymeZa.AirTunes.Net server protocol exception.
	/// </summary>
	[Serializable()]
	public class RtspProtocolException : RtspException
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public RtspProtocolException() { }
		/// <summary>
		/// Constructor
		/// </summary>
		public RtspProtocolException(String message) : base(message) {}
		/// <summary>
		/// Constructor
		/// </summary>
		public RtspProtocolException(String message, Exception innerException) : 
			base(message, innerException) {}
		/// <summary>
		/// Serialization constructor
		/// </summary>
		protected RtspProtocolException(SerializationInfo info, StreamingContext context) : 
			base(info, context) {}
	}
}
