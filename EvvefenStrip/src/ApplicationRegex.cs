namespace Evvefen.Strip
{
    /// <summary>
    /// Patterns shared by the forms that validate user input.
    /// </summary>
    public static class ApplicationRegex
    {
        /// <summary>
        /// A practical email address check: a local part, one @, and a domain with at least one
        /// dot and a top-level part of two or more letters. Whitespace is not allowed anywhere.
        /// </summary>
        public const string EmailAddressRegex = @"^[^@\s]+@[^@\s.]+(\.[^@\s.]+)*\.[A-Za-z]{2,}$";
    }
}
