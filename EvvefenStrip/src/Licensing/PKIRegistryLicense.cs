/*
 * Wraps a key string read from the registry as a ComponentModel license; disposing releases
 * nothing.
 */
using System.ComponentModel;

namespace Evvefen.Strip.Licensing {
  public class PKIRegistryLicense : System.ComponentModel.License {

    private string _key;

    public PKIRegistryLicense(string key) {
      _key = key;
    }

    public override string LicenseKey {
      get {
        return _key;
      }
    }

    public override void Dispose() {
    }
  }
}
