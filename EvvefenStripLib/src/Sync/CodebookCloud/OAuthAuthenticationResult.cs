using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Sync.CodebookCloud
{
	/// <summary>
	/// The result of an OAuth authentication process
	/// </summary>
	public class OAuthAuthenticationResult
	{
		/// <summary>
		/// The status
		/// </summary>
		public AuthenticationStatus Status { get; }

		/// <summary>
		/// The error, if authentication failed with an error
		/// </summary>
		public Error Error { get; }

		/// <summary>
		/// Who signed in: set on a successful sign-in, when the account's email address is known.
		/// </summary>
		public IdToken IdToken { get; set; }

		/// <summary>
		/// Claims about the signed-in account as name and value pairs; empty when none are known.
		/// </summary>
		public IdentityTokenClaims IdentityTokenClaims { get; set; } = new IdentityTokenClaims();

		/// <summary>
		/// What the user still has to do after a successful sign-in; null when not signed in.
		/// </summary>
		public TokenAuthenticationUserRequiredOperation? TokenAuthenticationUserRequiredOperation { get; set; }

		/// <summary>
		/// Create a new successful authentication result
		/// </summary>
		public static OAuthAuthenticationResult Success() => new OAuthAuthenticationResult( AuthenticationStatus.Authenticated );

		/// <summary>
		/// Create a new unsuccessful authentication result
		/// </summary>
		/// <param name="message">The reason for the unsuccessful authentication</param>
		public static OAuthAuthenticationResult Failure( string message ) => new OAuthAuthenticationResult( AuthenticationStatus.UnAuthenticated, message );

		/// <summary>
		/// Create a new unsuccessful authentication result
		/// </summary>
		/// <param name="error">The reason for the unsuccessful authentication</param>
		public static OAuthAuthenticationResult Failure( Error error ) => new OAuthAuthenticationResult( AuthenticationStatus.UnAuthenticated, error );


		/// <summary>
		/// Used only by Success, so Error stays null on an authenticated result; callers should
		/// check Status before reading Error.
		/// </summary>
		private OAuthAuthenticationResult( AuthenticationStatus status )
		{
			this.Status = status;
		}

		/// <summary>
		/// Wraps a plain message in an Error so both Failure overloads expose the same Error type.
		/// </summary>
		private OAuthAuthenticationResult( AuthenticationStatus status, string error )
		{
			this.Status = status;
			this.Error = new Error( error );
		}

		/// <summary>
		/// Stores the given Error as is, so a null argument leaves Error null even though Status is
		/// UnAuthenticated.
		/// </summary>
		private OAuthAuthenticationResult( AuthenticationStatus status, Error error )
		{
			this.Status = status;
			this.Error = error;
		}
	}
}
