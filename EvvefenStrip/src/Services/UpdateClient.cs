using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml.Serialization;
using NLog;
using Evvefen.Strip.Commands;
using Evvefen.StripLib.Services;

namespace Evvefen.Strip.Services
{
    /// <summary>
    /// Checks the release channel's manifest on a timer and downloads and starts a newer
    /// installer on request. A download is only started when the manifest's PackageSignature
    /// verifies over the downloaded file with one of the update keys (RSA PKCS#1 keys with
    /// SHA-256, or an uncompressed EC point with the hash matching its curve) and the installer
    /// is Authenticode-signed with the update certificate.
    /// </summary>
    public class UpdateClient : IUpdateClient, IDisposable
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly HttpClient httpClient = new HttpClient();

        private readonly App app;
        private readonly string manifestUrl;
        private readonly int checkInterval;
        private readonly X509Certificate2 certificate;
        private readonly byte[][] publicKeys;
        private Timer timer;
        private CancellationTokenSource download;

        public event Action<IUpdateClient> UpdateAvailable;
        public event EventHandler UpdateBegin;
        public event EventHandler UpdateComplete;
        public event EventHandler UpdateError;
        public event Action<int> ProgressUpdate;

        /// <summary>
        /// publicKeys are hex-encoded; checkInterval is in milliseconds.
        /// </summary>
        public UpdateClient(App app, string manifestUrl, int checkInterval, X509Certificate2 certificate, string[] publicKeys)
        {
            this.app = app;
            this.manifestUrl = manifestUrl;
            this.checkInterval = checkInterval;
            this.certificate = certificate;
            this.publicKeys = publicKeys.Select(Convert.FromHexString).ToArray();
            CancelCommand = new RelayCommand(o => download?.Cancel(), o => download != null);
            UpdateCommand = new RelayCommand(o => _ = Update(), o => Manifest != null && download == null);
        }

        /// <summary>
        /// The newer release found by the last check that found one.
        /// </summary>
        public ReleaseManifest Manifest { get; private set; }

        public ICommand CancelCommand { get; }

        /// <summary>
        /// Starts Update; IUpdateClient has no member for it, so an update window reaches it
        /// through this command or the Update method of this class.
        /// </summary>
        public ICommand UpdateCommand { get; }

        /// <summary>
        /// The current channel's manifest, so a channel change takes effect without a new client;
        /// the URL given at construction is used until a channel is set.
        /// </summary>
        private string FeedUrl => app.CurrentReleaseChannel?.ManifestURL ?? manifestUrl;

        /// <summary>
        /// Checks at once and then every interval, raising UpdateAvailable when a check finds a
        /// newer release. Calling it again restarts the schedule with an immediate check.
        /// </summary>
        public void Start()
        {
            if (timer == null)
            {
                timer = new Timer(s => TimedCheck(), null, 0, checkInterval);
            }
            else
            {
                timer.Change(0, checkInterval);
            }
        }

        public Task StopAsync()
        {
            var stopping = timer;
            timer = null;
            return stopping == null ? Task.CompletedTask : stopping.DisposeAsync().AsTask();
        }

        public void Dispose()
        {
            timer?.Dispose();
            timer = null;
            download?.Cancel();
        }

        public void CheckForUpdates()
        {
            CheckForUpdates(available =>
            {
                if (available)
                {
                    UpdateAvailable?.Invoke(this);
                }
            });
        }

        public void CheckForUpdates(Action<bool> resultCallback)
        {
            CheckForUpdates(FeedUrl, resultCallback);
        }

        /// <summary>
        /// Blocks while the manifest is fetched; a failure to fetch or read it is thrown to the
        /// caller, not reported as "no update".
        /// </summary>
        public void CheckForUpdates(string url, Action<bool> resultCallback)
        {
            var manifest = GetManifestForUrl(url);
            var available = Version.TryParse(manifest?.Version, out var offered)
                            && Version.TryParse(app.Version(), out var running)
                            && offered > running;
            logger.Info($"Release {manifest?.Version} offered at {url}, running {app.Version()}, update available: {available}");
            if (available)
            {
                Manifest = manifest;
            }

            resultCallback?.Invoke(available);
        }

        public ReleaseManifest GetManifestForUrl(string url)
        {
            using (var stream = httpClient.GetStreamAsync(url).GetAwaiter().GetResult())
            {
                return (ReleaseManifest)new XmlSerializer(typeof(ReleaseManifest)).Deserialize(stream);
            }
        }

        /// <summary>
        /// Downloads the installer of Manifest to the temporary folder, verifies it and starts it.
        /// Raises UpdateBegin, ProgressUpdate (percent, when the size is known), then UpdateComplete once the installer
        /// runs, or UpdateError. A cancelled download raises neither.
        /// </summary>
        public async Task Update()
        {
            var manifest = Manifest;
            if (manifest == null || download != null)
            {
                return;
            }

            download = new CancellationTokenSource();
            var file = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(manifest.PackageUrl).LocalPath));
            UpdateBegin?.Invoke(this, EventArgs.Empty);
            try
            {
                await Download(manifest.PackageUrl, file, download.Token);
                Verify(manifest, file);
                Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
                UpdateComplete?.Invoke(this, EventArgs.Empty);
            }
            catch (OperationCanceledException)
            {
                logger.Info("Update download cancelled");
                File.Delete(file);
            }
            catch (Exception e)
            {
                logger.Error(e, $"Update to {manifest.Version} failed");
                File.Delete(file);
                UpdateError?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                download.Dispose();
                download = null;
            }
        }

        private void TimedCheck()
        {
            try
            {
                CheckForUpdates();
            }
            catch (Exception e)
            {
                logger.Info(e, "Scheduled update check failed");
            }
        }

        private async Task Download(string url, string file, CancellationToken token)
        {
            using (var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength;
                using (var source = await response.Content.ReadAsStreamAsync(token))
                using (var target = File.Create(file))
                {
                    var buffer = new byte[81920];
                    long received = 0;
                    int read, reported = -1;
                    while ((read = await source.ReadAsync(buffer, token)) > 0)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, read), token);
                        received += read;
                        var percent = total > 0 ? (int)(received * 100 / total.Value) : reported;
                        if (percent != reported)
                        {
                            reported = percent;
                            ProgressUpdate?.Invoke(percent);
                        }
                    }
                }
            }
        }

        private void Verify(ReleaseManifest manifest, string file)
        {
            var package = File.ReadAllBytes(file);
            var signature = Convert.FromBase64String(manifest.PackageSignature ?? string.Empty);
            if (!publicKeys.Any(key => VerifySignature(key, package, signature)))
            {
                throw new CryptographicException("The package signature does not verify with any update key");
            }

            var signer = X509Certificate.CreateFromSignedFile(file);
            if (!string.Equals(signer.GetCertHashString(), certificate.GetCertHashString(), StringComparison.OrdinalIgnoreCase))
            {
                throw new CryptographicException($"The installer is signed by {signer.Subject}, not by the update certificate");
            }
        }

        private static bool VerifySignature(byte[] key, byte[] data, byte[] signature)
        {
            try
            {
                if (key[0] == 0x04)
                {
                    // Uncompressed EC point: 0x04, X, Y.
                    var size = (key.Length - 1) / 2;
                    var curve = size == 32 ? ECCurve.NamedCurves.nistP256 : size == 48 ? ECCurve.NamedCurves.nistP384 : ECCurve.NamedCurves.nistP521;
                    var hash = size == 32 ? HashAlgorithmName.SHA256 : size == 48 ? HashAlgorithmName.SHA384 : HashAlgorithmName.SHA512;
                    using (var ecdsa = ECDsa.Create(new ECParameters { Curve = curve, Q = new ECPoint { X = key[1..(size + 1)], Y = key[(size + 1)..] } }))
                    {
                        return ecdsa.VerifyData(data, signature, hash, DSASignatureFormat.Rfc3279DerSequence)
                               || ecdsa.VerifyData(data, signature, hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
                    }
                }

                using (var rsa = RSA.Create())
                {
                    rsa.ImportRSAPublicKey(key, out _);
                    return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (CryptographicException)
            {
                return false;
            }
        }
    }
}
