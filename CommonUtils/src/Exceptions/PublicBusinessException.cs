using System.Net;

namespace CommonUtils.Exceptions
{
	/// <summary>
	/// A business failure whose message may be shown to the client; caught before BusinessException.
	/// </summary>
	public class PublicBusinessException : BusinessException
	{
		public PublicBusinessException( string message ) : base( message )
		{
		}

		public PublicBusinessException( HttpStatusCode status_code, string message ) : base( status_code, message )
		{
		}
	}
}
