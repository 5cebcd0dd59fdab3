namespace Evvefen.StripLib.Model
{
    /// <summary>
    /// An update channel: its display name, a stable identifier (stored as the user's choice) and
    /// the URL of the release manifest the update client reads. Two channels are equal when their
    /// identifiers are.
    /// </summary>
    public class ReleaseChannel
    {
        public string Name { get; set; }
        public string Identifier { get; set; }
        public string ManifestURL { get; set; }

        public override bool Equals(object obj)
        {
            return obj is ReleaseChannel other && string.Equals(Identifier, other.Identifier);
        }

        public override int GetHashCode()
        {
            return Identifier?.GetHashCode() ?? 0;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
