using System.Collections.Generic;
using System.Linq;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Model;

namespace Evvefen.Strip
{
    /// <summary>
    /// The update channels and the user's choice among them, kept in the registry by identifier.
    /// The local channel, for testing releases served from this machine, is offered only when
    /// the application runs with --include-local-channel.
    /// </summary>
    public class ReleaseChannelRepository
    {
        public const string ReleaseManifestURL = "https://updates.example/codebook/windows/v1/release.xml";
        public const string BetaManifestURL = "https://updates.example/codebook/windows/v1/beta.xml";
        public const string LocalManifestURL = "http://localhost/codebook/windows/v1/local.xml";

        private const string ReleaseChannelKey = "release-channel";

        private readonly IRegistryRepository registry;
        private readonly List<ReleaseChannel> channels = new List<ReleaseChannel>
        {
            new ReleaseChannel { Name = "Release", Identifier = "Release", ManifestURL = ReleaseManifestURL },
            new ReleaseChannel { Name = "Beta", Identifier = "Beta", ManifestURL = BetaManifestURL }
        };

        public ReleaseChannelRepository(IRegistryRepository registry, bool includeLocalChannel)
        {
            this.registry = registry;
            if (includeLocalChannel)
            {
                channels.Add(new ReleaseChannel { Name = "Local", Identifier = "Local", ManifestURL = LocalManifestURL });
            }
        }

        public IList<ReleaseChannel> GetAllChannels()
        {
            return channels.ToList();
        }

        /// <summary>
        /// The stored channel, or Release when none is stored or the stored one is not offered
        /// (the local channel without the switch).
        /// </summary>
        public ReleaseChannel GetCurrentReleaseChannel()
        {
            var identifier = registry.GetValue(ReleaseChannelKey, channels[0].Identifier);
            return channels.FirstOrDefault(c => c.Identifier == identifier) ?? channels[0];
        }

        public void SetCurrentReleaseChannel(ReleaseChannel channel)
        {
            registry.SetValue(ReleaseChannelKey, channel.Identifier);
        }
    }
}
