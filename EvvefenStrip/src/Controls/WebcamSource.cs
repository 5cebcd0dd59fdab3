/*
 * Watches the attached video cameras, shows the selected one in a WPF capture element and
 * repeatedly grabs its frame to decode QR codes until the decoded set is judged complete. Start
 * begins a UI-thread poll that refreshes the camera list and selection; a non-empty selection
 * raises WebCamAttached, which points the capture element at that camera and, once media opens,
 * starts a second timer that runs CaptureQRCodeCommand. Each capture renders the element on the UI
 * thread and then decodes on a worker task. Decoded texts go into a locked set shared by both
 * threads and are checked by ShouldStopScanning before QRCodesCaptured is raised. Stop tears down
 * both timers and clears the set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using NLog;
using Evvefen.Strip.Commands;
using Evvefen.Strip.Core;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Sync;
using WPFMediaKit.DirectShow.Controls;
using ZXing;
using ZXing.Common;

namespace Evvefen.Strip.Controls
{
    public class WebcamSource : IWebcamSource, INotifyPropertyChanged
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IApplicationContext applicationContext;
        private readonly VideoCaptureElement videoCaptureElement;
        private ITimer timer;
        private bool webCamAvailable;
        /// <summary>
        /// Holds every decoded QR text since the last Start or Stop; it is also the lock object,
        /// because scan tasks add to it off the UI thread.
        /// </summary>
        private readonly HashSet<string> capturedQrCodes;
        /// <summary>
        /// Poll timer from Start that refreshes the camera list; kept apart from timer, which
        /// drives frame captures.
        /// </summary>
        private ITimer webcamMonitor;

        public event EventHandler<string> WebCamAttached;
        public event EventHandler<IList<string>> WebCamNamesIdentified;
        public event EventHandler<string> QRCodeIdentified;
        public event EventHandler QRCode1Identified;
        public event EventHandler QRCode2Identified;
        public event EventHandler WebCamUnavailable;
        public event EventHandler<HashSet<string>> QRCodesCaptured;



        public static readonly System.Drawing.Size DesiredWebcamSize = new System.Drawing.Size(1152, 864);

        public WebcamSource(IApplicationContext applicationContext, VideoCaptureElement videoCaptureElement)
        {
            this.applicationContext = applicationContext;
            this.videoCaptureElement = videoCaptureElement;
            this.capturedQrCodes = new HashSet<string>();

            // Any assignment of a non-empty SelectedWebCamName raises WebCamAttached and so
            // restarts the capture source on that camera.
            WebCamAttached += (s, a) => StartWebCamScan();
            
            // QRCodeIdentified is raised from the worker task in the capture command, so
            // QRCodeScanned and the QRCode1/QRCode2 events it raises run off the UI thread.
            this.QRCodeIdentified += this.QRCodeScanned;
        }

        public void Start()
        {
            lock (this.capturedQrCodes)
            {
                this.capturedQrCodes.Clear();
            }

            // CheckForWebCam reads and sets bound properties, so each tick is marshalled to the UI
            // thread.
            this.webcamMonitor = new SystemTimer(
                _ =>
                {
                    this.applicationContext.RunOnUiThread(() =>
                    {
                        this.CheckForWebCam(null);
                    });
                }, 0, 1000);
        }

        public void Stop()
        {
            lock (this.capturedQrCodes)
            {
                this.capturedQrCodes.Clear();
            }

            // Clears webCamAvailable as well as the capture timer, so
            // CaptureQRCodeCommand.CanExecute turns false even if a tick is already queued.
            this.StopWebCamScan();

            this.webcamMonitor?.Dispose();
            this.webcamMonitor = null;
        }

        /// <summary>
        /// True when any capture carries a non-empty version-1 parameter, or when exactly two
        /// captures carry the version-2 parameter and the captures include hosts q and r. For
        /// example, two version-2 codes with hosts q and r give true, while three version-2 codes
        /// give false because the count must be exactly 2. Strings that Uri cannot parse count as
        /// not matching.
        /// </summary>
        public static bool ShouldStopScanning(HashSet<string> captures)
        {
            bool CapturedHost(string host)
            {
                // Checks hosts across all captures, not only the version-2 ones.
                return captures.Any(x =>
                {
                    try
                    {
                        var uri = new Uri(x);
                        return String.CompareOrdinal(uri.Host, host) == 0;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                });
            }

            bool CapturedElement(string element)
            {
                return captures.Any(x =>
                {
                    try
                    {
                        var uri = new Uri(x);
                        var query = HttpUtility.ParseQueryString(uri.Query);
                        return !String.IsNullOrEmpty(query.Get(element));
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                });
            }

            logger.Debug($"Entered ShouldStopScanning check with {captures.Count} items");

            try
            {
                var capturedV1 = CapturedElement(SyncKeyURLEncoder.Version1ParameterInfo.Version);
                if (capturedV1)
                {
                    return true;
                }

                // Equality with 2, not at least 2, so an extra version-2 code blocks completion.
                var capturedTwoQR = captures.Where(x =>
                    {
                        try
                        {
                            var uri = new Uri(x);
                            var query = HttpUtility.ParseQueryString(uri.Query);
                            return !String.IsNullOrEmpty(query.Get(SyncKeyURLEncoder.Version2ParameterInfo.Version));
                        }
                        catch (Exception)
                        {
                            return false;
                        }
                    }).Count() == 2;

                if (!capturedTwoQR)
                {
                    return false;
                }
                var hasQ = CapturedHost("q");
                var hasR = CapturedHost("r");

                return (hasQ && hasR);
            }
            catch (Exception e)
            {
                logger.Error(e, "Failure when checking if QR code scanning complete");
                return false;
            }
        }

        /// <summary>
        /// Only version-2 codes are sorted here: host q raises QRCode1Identified and host r raises
        /// QRCode2Identified; other codes are just logged.
        /// </summary>
        private void QRCodeScanned(object sender, string qrCode)
        {
            logger.Info("QR code identified:" + qrCode);
            try
            {
                var uri = new Uri(qrCode);
                var query = HttpUtility.ParseQueryString(uri.Query);
                if (!String.IsNullOrEmpty(query.Get(SyncKeyURLEncoder.Version2ParameterInfo.Version)))
                {
                    if (!String.IsNullOrEmpty(uri.Host) && String.CompareOrdinal(uri.Host, "q") == 0)
                    {
                        this.QRCode1Identified?.Invoke(sender, EventArgs.Empty);
                    }

                    if (!String.IsNullOrEmpty(uri.Host) && String.CompareOrdinal(uri.Host, "r") == 0)
                    {
                        this.QRCode2Identified?.Invoke(sender, EventArgs.Empty);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to analyze QR code");
            }
        }

        /// <summary>
        /// Called with null from the poll, so the selection is either kept or falls back to the
        /// first listed camera. For example, with B selected and the list now holding only A, the
        /// selection is first cleared (raising WebCamUnavailable) and then set to A (raising
        /// WebCamAttached).
        /// </summary>
        private void CheckForWebCam(string webcamName)
        {
            try
            {
                InvalidateWebCamSourceList();

                // The selection is cleared only when its camera is no longer listed, so a camera
                // still attached stays selected.
                if (!String.IsNullOrEmpty(this.SelectedWebCamName) &&
                    (WebCamNames == null || !WebCamNames.Contains(this.SelectedWebCamName, StringComparer.CurrentCultureIgnoreCase)))
                {
                    this.SelectedWebCamName = string.Empty;
                }
                var cams = WebCamNames;
                if (cams != null && cams.Length > 0)
                {
                    // An explicit name wins; otherwise the current selection is kept, or the first
                    // listed camera is used when none is selected.
                    var index = String.IsNullOrEmpty(webcamName)? 
                        (String.IsNullOrEmpty(SelectedWebCamName)? WebCamNames[0]:SelectedWebCamName) 
                        : webcamName;
                    // Assigning only on a case-insensitive change keeps WebCamAttached from
                    // restarting the capture on every poll.
                    if (String.Compare(SelectedWebCamName, index, StringComparison.CurrentCultureIgnoreCase) != 0)
                    {
                        SelectedWebCamName = index;
                    }
                }
                else
                {
                    // Raises WebCamUnavailable on each call, as the setter fires on every
                    // assignment.
                    SelectedWebCamName = string.Empty;
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to acquire webcam name");
            }
        }

        /// <summary>
        /// Resets the private static caches in MultimediaUtil by reflection so VideoInputNames
        /// enumerates the devices again instead of returning cached names; a field that isn't found
        /// is skipped.
        /// </summary>
        private void InvalidateWebCamSourceList()
        {
            try
            {
                var t = typeof(MultimediaUtil);
                var namesField = t.GetField("m_videoInputNames", BindingFlags.Static | BindingFlags.NonPublic);
                if (namesField != null)
                {
                    namesField.SetValue(null,null);
                }
                var devicesField = t.GetField("m_videoInputDevices", BindingFlags.Static | BindingFlags.NonPublic);
                if (devicesField != null)
                {
                    devicesField.SetValue(null, null);
                }

                var currentCams = MultimediaUtil.VideoInputNames;

                // Order-sensitive compare; the same cameras in a new order count as a change and
                // reassign WebCamNames.
                if (!CheckEquality(WebCamNames,currentCams))
                {
                    // Going between null and an empty array is not a change worth raising
                    // WebCamNamesIdentified for, so the old value stays.
                    if ((WebCamNames == null || WebCamNames.Length == 0) && (currentCams == null || currentCams.Length == 0))
                    {
                        return;
                    }

                    WebCamNames = currentCams;
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to invalidate webcam source listing");
            }
        }

        /// <summary>
        /// Runs from WebCamAttached; the capture timer only starts after MediaOpened, so frames are
        /// not grabbed before the camera delivers video.
        /// </summary>
        private void StartWebCamScan()
        {
            this.videoCaptureElement.VideoCaptureSource = this.SelectedWebCamName;
            this.videoCaptureElement.MediaOpened += (s,a) =>
            {
                logger.Debug("Webcam MediaOpened");
                // The null check keeps a second capture timer from starting when media opens again
                // for the same or another camera.
                if (this.timer == null)
                {
                    // SystemTimer is created with 2000 and 1000, the same argument pattern Start
                    // uses with 0 and 1000 for the camera poll.
                    this.timer = new SystemTimer(this.ReadCameraSourceCallback, 2000, 1000);
                }
            };
        }

        /// <summary>
        /// Timer callbacks arrive off the UI thread; rendering the WPF element in the command must
        /// happen on its own thread.
        /// </summary>
        private void ReadCameraSourceCallback(object state)
        {
            applicationContext.RunOnUiThread(() =>
            {
                if (this.CaptureQRCodeCommand.CanExecute(null))
                {
                    this.CaptureQRCodeCommand.Execute(this.videoCaptureElement);
                }
            });
        }

        private void StopWebCamScan()
        {
            if (this.timer != null)
            {
                this.timer.Dispose();
                this.timer = null;
            }

            // Disables CaptureQRCodeCommand until a new non-empty selection sets this again.
            this.webCamAvailable = false;
            this.videoCaptureElement.VideoCaptureSource = null;
        }

        private string selectedWebCamName;

        /// <summary>
        /// Raises its events on every assignment, even of the same value: non-empty means
        /// WebCamAttached, empty means WebCamUnavailable. webCamAvailable follows the value and
        /// gates the capture command.
        /// </summary>
        public string SelectedWebCamName
        {
            get => this.selectedWebCamName;
            set
            {
                this.selectedWebCamName = value;
                OnPropertyChanged(nameof(SelectedWebCamName));
                this.webCamAvailable = !String.IsNullOrEmpty(this.selectedWebCamName);
                if (this.webCamAvailable)
                {
                    this.WebCamAttached?.Invoke(this, value);
                }
                else
                {
                    this.WebCamUnavailable?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private string[] webCamNames;

        /// <summary>
        /// Every assignment raises WebCamNamesIdentified with the new array, which may be null.
        /// </summary>
        public string[] WebCamNames
        {
            get => this.webCamNames;
            set
            {
                this.webCamNames = value;
                OnPropertyChanged(nameof(WebCamNames));
                this.WebCamNamesIdentified?.Invoke(this,value);
            }
        }

        private ICommand captureQRCodeCommand;

        /// <summary>
        /// Lazily created once; the parameter must be the VideoCaptureElement, and CanExecute
        /// reflects webCamAvailable.
        /// </summary>
        public ICommand CaptureQRCodeCommand => this.captureQRCodeCommand ??
                                                (this.captureQRCodeCommand = new RelayCommand(
                                                    x =>
                                                    {
                                                        try
                                                        {
                                                            var webCamSource = (VideoCaptureElement) x;
                                                            // A zero width means the element has not been laid
                                                            // out yet; rendering a zero-sized RenderTargetBitmap
                                                            // would fail, so that frame is skipped.
                                                            if (webCamSource.ActualWidth <= 0)
                                                            {
                                                                return;
                                                            }

                                                            var bmp = new RenderTargetBitmap((int) webCamSource.ActualWidth,
                                                                (int) webCamSource.ActualHeight, 96, 96,
                                                                System.Windows.Media.PixelFormats.Default);
                                                            bmp.Render(webCamSource);
                                                            // Freezing makes the bitmap readable from the worker
                                                            // task started next.
                                                            bmp.Freeze();

                                                            Task.Run(() =>
                                                            {
                                                                logger.Debug($"Webcam captured image width:{webCamSource.ActualWidth} height:{webCamSource.ActualHeight}");
                                                                var encoder = new JpegBitmapEncoder();
                                                                encoder.Frames.Add(BitmapFrame.Create(bmp));
                                                                using (var stream = new MemoryStream())
                                                                {
                                                                    // Re-encoding to JPEG in memory turns the WPF bitmap
                                                                    // into a stream System.Drawing.Bitmap can load for
                                                                    // ZXing.
                                                                    encoder.Save(stream);

                                                                    Bitmap bitmap = null;
                                                                    bitmap = new System.Drawing.Bitmap(stream);

                                                                    // Restricts decoding to QR codes and enables the
                                                                    // slower but more thorough search, inverted images
                                                                    // and rotation, so a code held at an angle or in
                                                                    // reversed colours can still be read.
                                                                    var barcodeReader = new BarcodeReader
                                                                    {
                                                                        Options = new DecodingOptions
                                                                        {
                                                                            PossibleFormats =
                                                                                new List<BarcodeFormat>
                                                                                {
                                                                                    BarcodeFormat.QR_CODE
                                                                                },
                                                                            TryHarder = true,
                                                                            TryInverted = true,
                                                                        },
                                                                        AutoRotate = true,
                                                                    };

                                                                    Result[] result;
                                                                    try
                                                                    {
                                                                        // DecodeMultiple returns several codes from one
                                                                        // frame, so both codes of a pair can arrive in a
                                                                        // single capture.
                                                                        result = barcodeReader.DecodeMultiple(bitmap);
                                                                    }
                                                                    finally
                                                                    {
                                                                        // Disposed in finally so the GDI bitmap is released
                                                                        // even when decoding throws.
                                                                        bitmap.Dispose();
                                                                    }
                                                                    if (result == null)
                                                                    {
                                                                        logger.Debug("No scan results from webcam");
                                                                        return;
                                                                    }

                                                                    foreach (var r in result)
                                                                    {
                                                                        lock (this.capturedQrCodes)
                                                                        {
                                                                            // The HashSet ignores a repeat of the same text, so
                                                                            // a code seen on every frame is stored once;
                                                                            // QRCodeIdentified still fires for each sighting.
                                                                            this.capturedQrCodes.Add(r.Text);
                                                                        }
                                                                        this.QRCodeIdentified?.Invoke(this, r.Text);
                                                                    }

                                                                    bool done;
                                                                    lock (this.capturedQrCodes)
                                                                    {
                                                                        // Checked under the lock because the UI thread can
                                                                        // clear the set in Start or Stop at the same time.
                                                                        done = ShouldStopScanning(this.capturedQrCodes);
                                                                    }
                                                                    logger.Debug($"ShouldStopScanning returned {done}");
                                                                    if (done)
                                                                    {
                                                                        logger.Info("QR code data captured");
                                                                        // Raised on the UI thread; the handler receives the
                                                                        // live set, not a copy.
                                                                        applicationContext.RunOnUiThread(() =>
                                                                        {
                                                                            this.QRCodesCaptured?.Invoke(this,
                                                                                this.capturedQrCodes);
                                                                        });
                                                                    }
                                                                }
                                                            });
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            // Covers the render on the UI thread; work inside
                                                            // Task.Run runs after this block has returned.
                                                            logger.Error(e, "Failed to read QR code from webcam capture");
                                                        }
                                                    }, x => this.webCamAvailable));

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false and raises nothing when the value equals the current one by the default
        /// comparer; otherwise stores it and raises PropertyChanged.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        #region Utility

        /// <summary>
        /// Element-wise and order-sensitive: the same reference, including both null, is equal; one
        /// null or differing lengths are not. For example, [A, B] against [B, A] gives false.
        /// </summary>
        private bool CheckEquality<T>(T[] first, T[] second)
        {
            if (first == second)
            {
                return true;
            }

            if (first == null || second == null || first.Length != second.Length)
            {
                return false;
            }

            var cmp = EqualityComparer<T>.Default;

            for (var i = 0; i < first.Length; i++)
            {
                if (!cmp.Equals(first[i], second[i]))
                {
                    return false;
                }
            }

            return true;
        }
        #endregion
    }
}
