/*
 * Carries the outcome of an operation. Failure is defined only by a non-empty error string; the
 * result may also hold an optional HTTP status and a flag marking the error text as fit to show
 * publicly. The generic variant adds a result payload. Because serialization is opt-in, only
 * "error", plus "result" in the generic variant, are written to JSON; StatusCode and
 * HasPublicErrorText are not.
 */
using System.Net;
using Newtonsoft.Json;

namespace CommonUtils
{
	public interface IBusinessActionResult
	{
		HttpStatusCode? StatusCode { get; set; }
		string Error { get; set; }
		bool HasErrors { get; }
		bool HasPublicErrorText { get; set; }
	}

	[JsonObject( MemberSerialization.OptIn )]
	public class BusinessActionResult : IBusinessActionResult
	{
		[JsonProperty( PropertyName = "error" )]
		public string Error { get; set; }

		/// <summary>
		/// Null and empty strings both count as no error, so an error of "" still reads as success.
		/// </summary>
		public bool HasErrors => !string.IsNullOrEmpty( Error );

	    public bool HasPublicErrorText { get; set; }

		/// <summary>
		/// One shared instance with no error, so its HasErrors is false.
		/// </summary>
		public static readonly BusinessActionResult SuccessResult = new BusinessActionResult();

		public HttpStatusCode? StatusCode { get; set; }

		public BusinessActionResult()
		{
		}

		public BusinessActionResult( string error, bool has_public_error_text = false )
		{
			Error = error;
		    HasPublicErrorText = has_public_error_text;
		}

		public BusinessActionResult( HttpStatusCode status_code, string error, bool has_public_error_text = false )
		{
			StatusCode = status_code;
			Error = error;
		    HasPublicErrorText = has_public_error_text;
		}

		public override string ToString()
		{
			if( !HasErrors )
				return "Success";
			return $"Error: {Error}";
		}
	}

	[JsonObject( MemberSerialization.OptIn )]
	public class BusinessActionResult<T> : IBusinessActionResult
	{
		[JsonProperty( PropertyName = "result" )]
		public T Result { get; set; }

		[JsonProperty( PropertyName = "error" )]
		public string Error { get; set; }

		public bool HasErrors => !string.IsNullOrEmpty( Error );

	    public bool HasPublicErrorText { get; set; }

		public HttpStatusCode? StatusCode { get; set; }

		public BusinessActionResult()
		{
		}
		public BusinessActionResult( T result )
		{
			Result = result;
		}

		public BusinessActionResult( T result, string error, bool has_public_error_text = false )
		{
			Result = result;
			Error = error;
		    HasPublicErrorText = has_public_error_text;
		}

		public BusinessActionResult( T result, HttpStatusCode status_code, string error, bool has_public_error_text = false )
		{
			StatusCode = status_code;
			Result = result;
			Error = error;
		    HasPublicErrorText = has_public_error_text;
		}

		public override string ToString()
		{
			// With no error the payload is printed, e.g. Result 5 gives "Success: 5"; otherwise
			// only the error text is shown.
			if( !HasErrors )
				return $"Success: {Result}";
			return $"Error: {Error}";
		}
	}
}
