using System;
using System.Net;

namespace CommonUtils.Exceptions
{
	/// <summary>
	/// A failure of the business rules. The MediatR logging behaviour turns it into an error result that
	/// carries StatusCode (null becomes 400) and keeps the message from the client.
	/// </summary>
	public class BusinessException : Exception
	{
		public HttpStatusCode? StatusCode { get; }

		public BusinessException( string message ) : base( message )
		{
		}

		public BusinessException( HttpStatusCode status_code, string message ) : base( message )
		{
			StatusCode = status_code;
		}
	}
}
