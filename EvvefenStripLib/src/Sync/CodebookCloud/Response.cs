using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Sync.CodebookCloud
{
    /// <summary>
    /// Representation of a request communication response
    /// </summary>
    /// <typeparam name="T">Response result type</typeparam>
    public class Response<T>
    {
        /// <summary>
        /// Response status enumeration
        /// </summary>
        public ResponseStatus Status { get; }

        /// <summary>
        /// Response result value
        /// </summary>
        public T Value { get; }

        /// <summary>
        /// Response error value
        /// </summary>
        public Error Error { get; }

        /// <summary>
        /// Return a new instance representing a successful result
        /// </summary>
        /// <param name="value">result as value</param>
        /// <returns>sucessful status result</returns>
        public static Response<T> Success(T value)
        {
            // Value is set and Error stays null, with Success status.
            return new Response<T>(value);
        }

        /// <summary>
        /// Return a new instance representing a Failure result
        /// </summary>
        /// <param name="error">result as error</param>
        /// <returns>failure result</returns>
        public static Response<T> Failure(Error error)
        {
            return new Response<T>(error);
        }

        /// <summary>
        /// Return a new instance representing a failure result
        /// </summary>
        /// <param name="error">result as message</param>
        /// <returns>failure result</returns>
        public static Response<T> Failure(string error)
        {
            // The message is wrapped in an Error, so callers never see a string-only failure.
            return new Response<T>(new Error(error));
        }

        /// <summary>
        /// Initialize a new instance as a successful 
        /// </summary>
        /// <param name="value">response value</param>
        private Response(T value)
        {
            // The constructors are private, so each instance holds either a value or an error, set
            // by exactly one of the factory methods.
            this.Value = value;
            this.Status = ResponseStatus.Success;
        }

        /// <summary>
        /// Initialize a new instance as a failure
        /// </summary>
        /// <param name="error">response error</param>
        private Response(Error error)
        {
            // Value keeps the default of T on a failure, so callers must check Status before
            // reading Value.
            this.Error = error;
            this.Status = ResponseStatus.Failure;
        }

        /// <summary>
        /// Construct a Response instance of a new type and with the current error instance
        /// </summary>
        /// <typeparam name="TU">type of new result</typeparam>
        /// <returns>response with new type and same error</returns>
        public Response<TU> ErrorAs<TU>()
        {
            // The result always has Failure status. On a success instance Error is null, so the
            // new response is a failure with no error.
            return new Response<TU>(this.Error);
        }

        /// <summary>
        /// Construct a Response instance of a new type and with the current error instance
        /// </summary>
        /// <typeparam name="TU">type of new result</typeparam>
        /// <param name="details">error details to use</param>
        /// <returns>response with new type and specified error details</returns>
        public Response<TU> ErrorAs<TU>(MessageDetails details)
        {
            // The current Error is dropped. The new response carries only the given details,
            // converted to an Error, with Failure status.
            return new Response<TU>((Error)details);
        }
    }

    /// <summary>
    /// Response status, for the whole library (it also stood in Core, with the same members).
    /// Success is 0, so a default-initialised ResponseStatus reads as Success.
    /// </summary>
    public enum ResponseStatus
    {
        /// <summary>
        /// Success
        /// </summary>
        Success,

        /// <summary>
        /// Failure
        /// </summary>
        Failure,
    }
}
