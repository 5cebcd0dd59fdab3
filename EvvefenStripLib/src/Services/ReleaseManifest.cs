namespace Evvefen.StripLib.Services
{
    /// <summary>
    /// Contains appcast information for publishing a release
    /// </summary>
    /// <remarks>
    /// https://www.npmjs.com/package/sparkle-generator
    /// </remarks>
    [System.Xml.Serialization.XmlRoot("ReleaseManifest")]
    public class ReleaseManifest
    {
        /// <summary>
        /// Gets or sets name of the package
        /// </summary>
        [System.Xml.Serialization.XmlElement("Name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets version of the package
        /// </summary>
        [System.Xml.Serialization.XmlElement("Version")]
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets url of the package download
        /// </summary>
        [System.Xml.Serialization.XmlElement("PackageUrl")]
        public string PackageUrl { get; set; }

        /// <summary>
        /// Gets or sets url of the release notes for this version
        /// </summary>
        [System.Xml.Serialization.XmlElement("ReleaseNotesUrl")]
        public string ReleaseNotesUrl { get; set; }

        /// <summary>
        /// Gets or sets package signature
        /// </summary>
        [System.Xml.Serialization.XmlElement("PackageSignature")]
        public string PackageSignature { get; set; }
    }
}
