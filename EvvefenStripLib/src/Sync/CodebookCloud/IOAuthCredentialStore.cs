/*
 * Gets and sets the saved Codebook Cloud OAuth credentials and the signed-in user.
 */
namespace Evvefen.StripLib.Sync.CodebookCloud;

public interface IOAuthCredentialStore
{
    OAuthCredentials GetCodebookCloudCredentials();
    void SetCodebookCloudCredentials(OAuthCredentials credentials);
    User GetCodebookCloudUser();
    void SetCodebookCloudUser(User user);
}
