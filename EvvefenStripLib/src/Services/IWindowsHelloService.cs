using System.Threading.Tasks;

namespace Evvefen.StripLib.Services
{
    /// <summary>
    /// Windows Hello access; CheckAvailability must run before any other member is used.
    /// </summary>
    public interface IWindowsHelloService
    {
        
        /// <summary>
        /// Indicator of whether the machine supports the use of Windows Hello.
        /// </summary>
        bool IsHelloAvailable { get; }
        
        /// <summary>
        /// Indicator representing if the users credential is persisted with Windows Hello. 
        /// </summary>
        bool IsCredentialStored { get; }

        /// <summary>
        /// <para>
        ///     Establishes the Windows Hello availability state for the service.
        /// </para>
        /// <para>
        ///     This should always be the first operation executed on the service before
        ///     any of the other operations. 
        /// </para>
        /// </summary>
        /// <param name="onCompletion">Called when availability is confirmed</param>
        void CheckAvailability(System.Action onCompletion);

        /// <summary>
        /// Stores the password in Windows hello if it is available.
        /// </summary>
        /// <param name="password">The password to store.</param>
        void StoreCredential(string password);

        /// <summary>
        /// Deletes the stored credential from Windows Hello, if present.
        /// </summary>
        void DeleteStoredCredential();
        
        /// <summary>
        /// Retrieves the password from Windows Hello, if supported and the credential
        /// is stored.
        /// </summary>
        /// <returns>The password, if present or null. See IsCredentialStored().</returns>
        Task<string> RetrievePassword();
        
        /// <summary>
        /// <para>
        ///     Prompts the user with the Verification UI from Windows.
        /// </para>
        /// <para>
        ///     This can be used to have the user verify an action from within the app, for example,
        ///     before allowing the retrieval of the password.
        /// </para>
        /// </summary>
        Task<bool> ConsentPrompt();
    }
}
