/*
 * Obtains a sync key and writes it to the evvefen_sync table, either by reading QR codes from a
 * webcam and decrypting them with a password or by generating random key bytes. A timer started by
 * StartScanForWebcam polls the list of video inputs on the UI thread and selects a webcam; that
 * selection sets the icon, brush and help texts through handlers the constructor attaches to the
 * view model's own events. CaptureQRCodeCommand renders one frame, decodes QR codes on a worker
 * thread and collects their texts in a set that a lock guards. Once
 * WebcamSource.ShouldStopScanning accepts that set, the password is requested.
 * ProcessQRCodeCommand then decodes the set with the password and, on success, stores the key and
 * may authenticate with Codebook Cloud.
 */
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

using NLog;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WPFMediaKit.DirectShow.Controls;
using ZXing;
using ZXing.Common;
using Evvefen.Strip.Commands;
using Evvefen.Strip.Controls;
using Evvefen.Strip.Windows;
using Evvefen.StripLib;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Security;
using Evvefen.StripLib.Stats;
using Evvefen.StripLib.Sync;
using Evvefen.StripLib.Sync.CodebookCloud;
using Evvefen.StripLib.Sync.CodebookCloud.Subscriptions;
using TimerCallback = System.Threading.TimerCallback;
using ResponseStatus = Evvefen.StripLib.Sync.CodebookCloud.ResponseStatus;

namespace Evvefen.Strip.Windows;

public class SyncKeyCaptureWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Shared by every instance; the messages record webcam, decoding and Codebook Cloud outcomes
    /// and never include key bytes.
    /// </summary>
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Taken from the application services in the constructor and used only after a successful
    /// decode whose response carries Codebook Cloud material.
    /// </summary>
    public readonly ICodebookCloudClient CodebookCloudClient;
    /// <summary>
    /// Path markup that Image shows while a webcam is selected.
    /// </summary>
    private readonly Geometry QRCodePathData = Geometry.Parse("M4,4H10V10H4V4M20,4V10H14V4H20M14,15H16V13H14V11H16V13H18V11H20V13H18V15H20V18H18V20H16V18H13V20H11V16H14V15M16,15V18H18V15H16M4,20V14H10V20H4M6,6V8H8V6H6M16,6V8H18V6H16M6,16V18H8V16H6M4,11H6V13H4V11M9,11H13V15H11V13H9V11M11,6H13V10H11V6M2,2V6H0V2A2,2 0 0,1 2,0H6V2H2M22,0A2,2 0 0,1 24,2V6H22V2H18V0H22M2,18V22H6V24H2A2,2 0 0,1 0,22V18H2M22,22V18H24V22A2,2 0 0,1 22,24H18V22H22Z");
    /// <summary>
    /// Path markup that Image shows while no webcam is selected.
    /// </summary>
    private readonly Geometry WebcamPathData = Geometry.Parse("M12,2A7,7 0 0,1 19,9A7,7 0 0,1 12,16A7,7 0 0,1 5,9A7,7 0 0,1 12,2M12,4A5,5 0 0,0 7,9A5,5 0 0,0 12,14A5,5 0 0,0 17,9A5,5 0 0,0 12,4M12,6A3,3 0 0,1 15,9A3,3 0 0,1 12,12A3,3 0 0,1 9,9A3,3 0 0,1 12,6M6,22A2,2 0 0,1 4,20C4,19.62 4.1,19.27 4.29,18.97L6.11,15.81C7.69,17.17 9.75,18 12,18C14.25,18 16.31,17.17 17.89,15.81L19.71,18.97C19.9,19.27 20,19.62 20,20A2,2 0 0,1 18,22H6Z");

    /// <summary>
    /// Brush for the QR icon while a webcam is selected; RedColor replaces it when none is.
    /// </summary>
    private readonly Brush CodebookBlueColor =
        (SolidColorBrush)new BrushConverter().ConvertFrom("#146a94");

    private readonly Brush RedColor = new SolidColorBrush(Colors.Red);
    private ICommand cancelCommand;
    private ICommand captureQRCodePassword;

    private ICommand captureQrCodeCommand;

    private Cursor imageCursor;
    private string imageHelpText;
    private Geometry currentImage;
    private string qrCodeErrorMessage;
    private string qrCodePassword;
    private Brush qrCodeImageColor;
    /// <summary>
    /// Texts of every QR code decoded so far. Being a set, the same code seen in many frames is
    /// kept once. Worker threads add to it in CaptureQRCodeCommand while the UI thread clears it,
    /// so each access goes through qrCodeUrlsLock.
    /// </summary>
    private HashSet<string> qrCodeUrls;
    private readonly object qrCodeUrlsLock = new object();
    /// <summary>
    /// Starts collapsed so the main screen shows first; the property setter keeps
    /// MainScreenVisiblity as its opposite.
    /// </summary>
    private Visibility qrCodeProcessingVisibility = Visibility.Collapsed;

    private ICommand generateNewSyncKeyCommand;

    private Visibility mainScreenVisibility;
    private ICommand processQRCodeCommand;

    private string scanQRCodeHelpText;
    private string scanStatusMessage;

    private ICommand storeSyncKeyCommand;
    /// <summary>
    /// Number of random bytes GenerateNewSyncKeyCommand produces for a new key.
    /// </summary>
    private int syncKeyByteLength = 32;
    private bool syncKeyValid;

    private ICommand toggleWebcamCommand;
    private IList<string> webCamNames;
    private string selectedWebCamName;
    /// <summary>
    /// Created by StartScanForWebcam and disposed and set to null by StopScanForWebcam.
    /// </summary>
    private ITimer webcamMonitor;
    /// <summary>
    /// Read only by ToggleWebcamCommand. The SelectedWebCamName setter moves it to Opened or
    /// Unavailable, and the toggle switches it between Opened and Closed.
    /// </summary>
    private WebcamState webcamState = WebcamState.Closed;
    private Visibility comboBoxVisibility;
    private bool webcamAvailable;

    /// <summary>
    /// The handlers attached here make the view model's own bindable state follow its events, and
    /// other subscribers receive the same events. Because the SelectedWebCamName setter raises
    /// WebcamAttached before WebcamStart, ImageHelpText is set to ScanNow and then to StopScan.
    /// </summary>
    public SyncKeyCaptureWindowViewModel(IApplicationContext application) : base(application)
    {
        WebcamAttached += (s, a) =>
        {
            ImageCursor = Cursors.Hand;
            ImageHelpText = Resources.ScanNow;
            ScanQRCodeHelpText = Resources.ScanQRCodeHelpText;
        };

        WebcamStart += (s, a) =>
        {
            ImageCursor = Cursors.Hand;
            ImageHelpText = Resources.StopScan;
            ScanQRCodeHelpText = Resources.ScanQRCodeHelpText;
        };

        WebcamStop += (s, a) =>
        {
            ImageCursor = Cursors.Hand;
            ImageHelpText = Resources.ScanNow;
            ScanQRCodeHelpText = Resources.ScanQRCodeHelpText;
        };

        // Also raised on every timer tick while no webcam is listed, because checkForWebcam
        // assigns an empty name each time.
        WebcamUnavailable += (s, a) =>
        {
            ImageCursor = Cursors.Arrow;
            ImageHelpText = Resources.Unavailable;
            ScanQRCodeHelpText = Resources.WebcamUnavailableHelpText;
        };

        // The error from a failed decode in ProcessQRCodeCommand becomes the message the window
        // binds to.
        InvalidSyncKeyFormat += (s, a) => { QRCodeErrorMessage = a.Message; };

        // The decoder's begin and end events reach these handlers on the UI thread, so the
        // processing view and the main screen swap places while decoding runs.
        QRCodeDecodingBeginning += (s, a) => { QRCodeProcessingVisibility = Visibility.Visible; };
        QRCodeDecodingEnding += (s, a) => { QRCodeProcessingVisibility = Visibility.Collapsed; };
        // Raised from the capture worker thread, so QRCodeScanned runs off the UI thread.
        QRCodeIdentified += QRCodeScanned;
        QRCodeProcessingVisibility = Visibility.Collapsed;
        qrCodeUrls = new HashSet<string>();
        CodebookCloudClient = application.GetApplicationService<ICodebookCloudClient>();

        // Raised by StoreSyncKeyCommand after StoreSyncKey returns. When that command runs inside
        // ProcessQRCodeCommand's Task.Run, this handler runs on a worker thread.
        SyncKeyAcquired += (s, a) =>
        {
            var result = application.Connection.AttachSessionTrackingDatabase();
            logger.Debug($"Sync Key acquired, session tracking database attach result: {result}");
        };
    }

    /// <summary>
    /// Raised when a decode in ProcessQRCodeCommand fails; the Error carries the message shown.
    /// </summary>
    public event EventHandler<Error> InvalidSyncKeyFormat;
    public event EventHandler ValidSyncKeyFormat;
    public event EventHandler Cancel;
    public event EventHandler WebcamStop;
    public event EventHandler WebcamStart;
    public event EventHandler WebcamUnavailable;
    public event EventHandler<string> WebcamAttached;
    public event EventHandler SyncKeyAcquired;
    public event EventHandler RequestQRCodePassword;
    public event EventHandler QRCodeDecodingBeginning;
    public event EventHandler QRCodeDecodingEnding;
    public event EventHandler<string> QRCodeIdentified;
    /// <summary>
    /// Raised by QRCodeScanned for a code whose URI host is exactly "q" and which has a non-empty
    /// version parameter.
    /// </summary>
    public event EventHandler QRCode1Identified;
    /// <summary>
    /// Raised by QRCodeScanned for a code whose URI host is exactly "r" and which has a non-empty
    /// version parameter.
    /// </summary>
    public event EventHandler QRCode2Identified;
    /// <summary>
    /// Raised only when the list of names actually differs from the previous one.
    /// </summary>
    public event EventHandler<IList<string>> WebcamNamesIdentified;

    /// <summary>
    /// Clears codes from any earlier scan under the lock, then starts the timer. Each callback
    /// hands checkForWebcam to the UI thread, because checkForWebcam sets bound properties and
    /// raises the webcam events.
    /// </summary>
    public void StartScanForWebcam()
    {
        lock (qrCodeUrlsLock)
            qrCodeUrls.Clear();
        webcamMonitor = new SystemTimer(
            x =>
            {
                ApplicationContext.RunOnUiThread(() => { checkForWebcam(null); });
            },
            0, 1000);
    }

    /// <summary>
    /// Must follow StartScanForWebcam, because webcamMonitor is dereferenced without a check. The
    /// collected codes are discarded here as well.
    /// </summary>
    public void StopScanForWebcam()
    {
        lock (qrCodeUrlsLock)
            qrCodeUrls.Clear();
        webcamMonitor.Dispose();
        webcamMonitor = null;
    }

    /// <summary>
    /// Only tells listeners which of the two codes was seen; it does not store or decode anything.
    /// A text that is not an absolute URI makes the Uri constructor throw, and that case is only
    /// logged. If the version parameter is missing or empty, nothing is raised.
    /// </summary>
    private void QRCodeScanned(object sender, string qrCode)
    {
        logger.Info("QR code identified");
        try
        {
            var uri = new Uri(qrCode);
            var query = HttpUtility.ParseQueryString(uri.Query);

            var version = query.Get(SyncKeyURLEncoder.Version2ParameterInfo.Version);
            if (!string.IsNullOrEmpty(version))
            {
                if (!string.IsNullOrEmpty(uri.Host) && string.CompareOrdinal(uri.Host, "q") == 0)
                    QRCode1Identified?.Invoke(sender, EventArgs.Empty);
                if (!string.IsNullOrEmpty(uri.Host) && string.CompareOrdinal(uri.Host, "r") == 0)
                    QRCode2Identified?.Invoke(sender, EventArgs.Empty);
            }
        }
        catch (Exception e)
        {
            logger.Info(e, "Failed to analyze QR code");
        }
    }

    #region public properties for binding

    public string ScanStatusMessage
    {
        get => scanStatusMessage;
        set
        {
            scanStatusMessage = value;
            OnPropertyChanged(this, "ScanStatusMessage");
        }
    }

    public string QRCodeErrorMessage
    {
        get => qrCodeErrorMessage;
        set
        {
            qrCodeErrorMessage = value;
            OnPropertyChanged(this, "QRCodeErrorMessage");
        }
    }

    /// <summary>
    /// Never set directly in this class; the QRCodeProcessingVisibility setter drives it.
    /// </summary>
    public Visibility MainScreenVisiblity
    {
        get => mainScreenVisibility;
        set
        {
            mainScreenVisibility = value;
            OnPropertyChanged(this, "MainScreenVisiblity");
        }
    }

    /// <summary>
    /// Keeps the main screen and the processing view mutually exclusive. Visible collapses the main
    /// screen, while Collapsed or Hidden shows it.
    /// </summary>
    public Visibility QRCodeProcessingVisibility
    {
        get => qrCodeProcessingVisibility;
        set
        {
            qrCodeProcessingVisibility = value;
            OnPropertyChanged(this, "QRCodeProcessingVisibility");

            if (value == Visibility.Visible)
                MainScreenVisiblity = Visibility.Collapsed;
            else
                MainScreenVisiblity = Visibility.Visible;
        }
    }

    /// <summary>
    /// Becomes true exactly when SelectedWebCamName is non-empty, and it is what
    /// CaptureQRCodeCommand's CanExecute returns.
    /// </summary>
    public bool WebcamAvailable
    {
        get => webcamAvailable;
        set
        {
            webcamAvailable = value;
            OnPropertyChanged(this, "WebcamAvailable");
        }
    }

    public Geometry Image
    {
        get => currentImage;
        set
        {
            currentImage = value;
            OnPropertyChanged(this, "Image");
        }
    }

    public string ImageHelpText
    {
        get => imageHelpText;
        set
        {
            imageHelpText = value;
            OnPropertyChanged(this, "ImageHelpText");
        }
    }

    public string ScanQRCodeHelpText
    {
        get => scanQRCodeHelpText;
        set
        {
            scanQRCodeHelpText = value;
            OnPropertyChanged(this, "ScanQRCodeHelpText");
        }
    }

    public Cursor ImageCursor
    {
        get => imageCursor;
        set
        {
            imageCursor = value;
            OnPropertyChanged(this, "ImageCursor");
        }
    }

    /// <summary>
    /// Readers on other threads must hold qrCodeUrlsLock, as the capture and stop-scanning code
    /// does.
    /// </summary>
    public HashSet<string> QrCodeUrls
    {
        get => qrCodeUrls;
        set
        {
            qrCodeUrls = value;
            OnPropertyChanged(this, "QRCodeURL");
        }
    }

    /// <summary>
    /// A non-empty value is what enables ProcessQRCodeCommand.
    /// </summary>
    public string QRCodePassword
    {
        get => qrCodePassword;
        set
        {
            qrCodePassword = value;
            OnPropertyChanged(this, "QRCodePassword");
        }
    }

    /// <summary>
    /// Set by ProcessQRCodeCommand on the UI thread to whether the decode produced no error.
    /// </summary>
    public bool SyncKeyValid
    {
        get => syncKeyValid;
        set
        {
            syncKeyValid = value;
            OnPropertyChanged(this, "SyncKeyValid");
        }
    }

    public Brush QrCodeImageColor
    {
        get => qrCodeImageColor;
        set
        {
            qrCodeImageColor = value;
            OnPropertyChanged(this, "QrCodeImageColor");
        }
    }
    #region commands

    /// <summary>
    /// Accepts two parameter shapes. A SyncKeyDecodingResponse comes from a decoded QR code and
    /// supplies its SyncKey, while a raw byte array comes from GenerateNewSyncKeyCommand. Any other
    /// parameter, including null, does nothing. SyncKeyAcquired follows StoreSyncKey whether or not
    /// the database write succeeded, since StoreSyncKey reports no result.
    /// </summary>
    public ICommand StoreSyncKeyCommand
    {
        get
        {
            if (storeSyncKeyCommand == null)
                storeSyncKeyCommand = new RelayCommand(x =>
                {
                    if (x is SyncKeyDecodingResponse)
                    {
                        var response = x as SyncKeyDecodingResponse;
                        StoreSyncKey(response.SyncKey);
                        SyncKeyAcquired?.Invoke(this, EventArgs.Empty);
                    }

                    if (x is byte[])
                    {
                        var key = x as byte[];
                        StoreSyncKey(key);
                        SyncKeyAcquired?.Invoke(this, EventArgs.Empty);
                    }
                });
            return storeSyncKeyCommand;
        }
    }

    public ICommand GenerateNewSyncKeyCommand
    {
        get
        {
            if (generateNewSyncKeyCommand == null)
                generateNewSyncKeyCommand = new RelayCommand(x =>
                {
                    // Builds a key of syncKeyByteLength bytes (32 unless changed), each one taken
                    // from RandomHelper.RandomByte(255). The key is then passed on as a byte array
                    // so that it goes through the same store path as a scanned key.
                    var key = Enumerable.Range(0, syncKeyByteLength).Select(y => RandomHelper.RandomByte(255)).ToArray();
                    if (StoreSyncKeyCommand.CanExecute(key))
                        StoreSyncKeyCommand.Execute(key);
                });
            return generateNewSyncKeyCommand;
        }
    }

    public ICommand ToggleWebcamCommand
    {
        get
        {
            if (toggleWebcamCommand == null)
                toggleWebcamCommand = new RelayCommand(x =>
                {
                    // Unavailable is left only through the SelectedWebCamName setter, so clicks
                    // are ignored until a webcam is selected.
                    if (webcamState == WebcamState.Unavailable)
                        return;
                    if (webcamState == WebcamState.Closed)
                    {
                        WebcamStart?.Invoke(this, EventArgs.Empty);
                        webcamState = WebcamState.Opened;
                    }
                    else if (webcamState == WebcamState.Opened)
                    {
                        WebcamStop?.Invoke(this, EventArgs.Empty);
                        webcamState = WebcamState.Closed;
                    }
                });
            return toggleWebcamCommand;
        }
    }

    public ICommand CaptureQRCodeCommand
    {
        get
        {
            if (captureQrCodeCommand == null)
                captureQrCodeCommand = new RelayCommand(x =>
                {
                    try
                    {
                        // The command parameter must be the VideoCaptureElement showing the feed.
                        // Any other type throws here and is only logged.
                        var webCamSource = (VideoCaptureElement)x;

                        // A zero width means the element has not been laid out yet, and a
                        // zero-sized render target would be invalid.
                        if (webCamSource.ActualWidth <= 0)
                            return;

                        // Snapshots the element as drawn on screen at 96 dpi, so the bitmap's
                        // pixel size equals the element's size in device-independent units.
                        var bmp = new RenderTargetBitmap((int)webCamSource.ActualWidth,
                            (int)webCamSource.ActualHeight,
                            96d,
                            96d,
                            PixelFormats.Default);

                        bmp.Render(webCamSource);
                        // Freezing makes the bitmap usable from the worker thread below, which
                        // could not touch an unfrozen WPF object created on the UI thread.
                        bmp.Freeze();

                        // Decoding runs off the UI thread. The catch below covers only the cast
                        // and the render; this task reports back only through events and logs.
                        Task.Run(() =>
                        {
                            logger.Info(
                                $"Webcam captured image width:{webCamSource.ActualWidth} height:{webCamSource.ActualHeight}");
                            // The frame goes through a JPEG in memory because ZXing's
                            // BarcodeReader here takes a System.Drawing.Bitmap, not a WPF bitmap.
                            var bitmapEncoder = new JpegBitmapEncoder();
                            bitmapEncoder.Frames.Add(BitmapFrame.Create(bmp));
                            using (var ms = new MemoryStream())
                            {
                                bitmapEncoder.Save(ms);
                                using var images = new System.Drawing.Bitmap(ms);
                                // Looks only for QR codes, and tries harder, inverted colours and
                                // rotations, so one frame can yield several codes or none.
                                var barcodeReader = new BarcodeReader
                                {
                                    Options = new DecodingOptions
                                    {
                                        PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE },
                                        TryHarder = true,
                                        TryInverted = true
                                    },
                                    AutoRotate = true
                                }.DecodeMultiple(images);

                                // DecodeMultiple returns null rather than an empty array when
                                // nothing is found.
                                if (barcodeReader == null)
                                {
                                    logger.Info("No scan results from webcam");
                                    return;
                                }

                                foreach (var r in barcodeReader)
                                {
                                    // The lock is taken per add and not around the event, so
                                    // QRCodeScanned handlers never run while the lock is held.
                                    lock (qrCodeUrlsLock)
                                        QrCodeUrls.Add(r.Text);
                                    QRCodeIdentified?.Invoke(this, r.Text);
                                }

                                bool shouldStopScanning;
                                // The set is read under the lock, because another capture may be
                                // adding to it at the same moment.
                                lock (qrCodeUrlsLock)
                                    shouldStopScanning = Evvefen.Strip.Controls.WebcamSource.ShouldStopScanning(QrCodeUrls);
                                logger.Info($"ShouldStopScanning returned {shouldStopScanning}");
                                // Stopping and asking for the password touch the UI, so they are
                                // marshalled back to the UI thread.
                                if (shouldStopScanning)
                                    ApplicationContext.RunOnUiThread(() =>
                                    {
                                        WebcamStop?.Invoke(this, EventArgs.Empty);
                                        if (CaptureQRCodePasswordCommand.CanExecute(null))
                                            CaptureQRCodePasswordCommand.Execute(null);
                                    });
                            }
                        });
                    }
                    catch (Exception e)
                    {
                        logger.Info(e, "Failed to read QR code from webcam capture");
                    }
                }, x => WebcamAvailable);
            return captureQrCodeCommand;
        }
    }

    /// <summary>
    /// Only raises RequestQRCodePassword; the window is expected to collect the password into
    /// QRCodePassword and then run ProcessQRCodeCommand.
    /// </summary>
    public ICommand CaptureQRCodePasswordCommand
    {
        get
        {
            if (captureQRCodePassword == null)
                captureQRCodePassword = new RelayCommand(x => { RequestQRCodePassword?.Invoke(this, EventArgs.Empty); });
            return captureQRCodePassword;
        }
    }

    public ICommand ProcessQRCodeCommand
    {
        get
        {
            if (processQRCodeCommand == null)
                processQRCodeCommand = new RelayCommand(x =>
                {
                    // A new encoder is made per run, so the handlers attached here live only as
                    // long as this run.
                    var syncKeyEncoder = new SyncKeyURLEncoder();
                    syncKeyEncoder.DecodingBeginning += (s, a) =>
                    {
                        ApplicationContext.RunOnUiThread(() => { QRCodeDecodingBeginning?.Invoke(s, a); });
                    };
                    syncKeyEncoder.DecodingEnded += (s, a) =>
                    {
                        ApplicationContext.RunOnUiThread(() => { QRCodeDecodingEnding?.Invoke(s, a); });
                    };
                    // start the scanning task
                    var request = new SyncKeyDecodingRequest(QRCodePassword, QrCodeUrls);
                    // Decoding runs on a worker thread. The continuation moves back to the UI
                    // thread before it reads the result, because it raises UI events and sets
                    // SyncKeyValid.
                    Task.Factory.StartNew(() =>
                    {
                        return syncKeyEncoder.Decode(request);
                    }).ContinueWith(
                        task =>
                        {
                            ApplicationContext.RunOnUiThread(() =>
                            {
                                var taskResult = task.Result;

                                if (taskResult.ErrorExists())
                                {
                                    // The outcome is recorded in stats before listeners are told.
                                    StatsService.RecordEvent(StatsEventPayloadAction.SyncKeyDecryptionFailed);
                                    InvalidSyncKeyFormat?.Invoke(this, taskResult.Error);
                                }
                                else
                                {
                                    StatsService.RecordEvent(StatsEventPayloadAction.SyncKeyScanned);
                                    ValidSyncKeyFormat?.Invoke(this, EventArgs.Empty);
                                }

                                SyncKeyValid = !taskResult.ErrorExists();
                                if (!SyncKeyValid)
                                {
                                    logger.Info("Invalid Sync Key, error:" + taskResult.Error.Message);
                                }
                                else
                                {
                                    // Storing the key and any Codebook Cloud calls go to a worker
                                    // thread to keep database and network work off the UI thread.
                                    Task.Run(() =>
                                    {
                                        if (StoreSyncKeyCommand.CanExecute(taskResult.Value))
                                        {
                                            var syncKeyResponse = taskResult.Value;
                                            StoreSyncKeyCommand.Execute(taskResult.Value);
                                            logger.Info(syncKeyResponse.ContainsCodebookCloudMaterial ? "Sync Key contained Codebook Cloud material" : "Sync Key did not contain Codebook Cloud material");
                                            // Authenticates only when the decoded key carries
                                            // Codebook Cloud material and the client is not
                                            // already authenticated. For example, material present
                                            // and the client already authenticated means no call
                                            // is made.
                                            if (syncKeyResponse.ContainsCodebookCloudMaterial &&
                                                !CodebookCloudClient.Authenticated())
                                            {
                                                logger.Info("Local client not authenticated with Codebook Cloud, attempting authentication");
                                                var authResult = CodebookCloudClient?.AuthenticateWithAuthorizationId(syncKeyResponse.CodebookCloudAuthorizationId);
                                                logger.Info($"Codebook Cloud authentication result:{authResult.Status}");
                                                if (authResult.Status == AuthenticationStatus.Authenticated)
                                                {
                                                    // The subscription status is fetched only to log it;
                                                    // nothing here stores or shows the value.
                                                    var subscriptionResult = CodebookCloudClient?.GetSubscriptionStatus();
                                                    if (subscriptionResult.Status == ResponseStatus.Success)
                                                        logger.Info($"Retrieved subscription status:{subscriptionResult.Value}");
                                                    else
                                                        logger.Info($"Failed to retrieve subscription status:{subscriptionResult.Error}");
                                                }
                                            }
                                        }
                                    });
                                }
                            });
                        });
                }, y => !string.IsNullOrEmpty(QRCodePassword));
            return processQRCodeCommand;
        }
    }

    /// <summary>
    /// Only raises Cancel; closing the window is left to the subscriber.
    /// </summary>
    public ICommand CancelCommand
    {
        get
        {
            if (cancelCommand == null)
                cancelCommand = new RelayCommand(x => { Cancel?.Invoke(this, EventArgs.Empty); });
            return cancelCommand;
        }
    }
    #endregion

    /// <summary>
    /// Writes with username "DefaultSyncKey" and publishes the key to
    /// ApplicationContext.SyncKeyValue only when PerformInTransaction returns true, so a failed
    /// write leaves the in-memory key unchanged.
    /// </summary>
    public void StoreSyncKey(byte[] key)
    {
        var conn = ApplicationContext.Connection.DatabaseConnection;
        // Rule: evvefen_sync holds at most one key row. With 3 rows, all are deleted and then one
        // is inserted, because the count is not 1. With 1 row, it is updated. With 0 rows, one is
        // inserted with local_queue_csn 0.
        var sqlForSyncCountCheck = "SELECT count(*) FROM evvefen_sync;";
        var rowCountResult = (long)conn.ExecuteScalar(sqlForSyncCountCheck);
        // This DELETE runs on its own before the transaction below, so a later failure still
        // leaves the table empty.
        if (rowCountResult > 1)
            conn.ExecuteNonQuery("DELETE FROM evvefen_sync;");
        var sql = rowCountResult == 1
            ? "UPDATE evvefen_sync SET sync_key = ? WHERE sync_username = ?;"
            : "INSERT INTO evvefen_sync(sync_key, sync_username, local_queue_csn) VALUES(?, ?, 0);";
        var args = new object[] { key, "DefaultSyncKey" };
        var performResult = conn.PerformInTransaction(t => { conn.ExecuteNonQuery(t, sql, args); });

        if (performResult)
            ApplicationContext.SyncKeyValue = key;
    }

    /// <summary>
    /// Selection rule: an explicit name wins, then the current selection, then the first listed
    /// webcam. For example, with names A and B and nothing selected, A is chosen; on the next tick
    /// A is already selected, so nothing is assigned.
    /// </summary>
    private void checkForWebcam(string webcamName)
    {
        try
        {
            InvalidateWebcamSourceList();
            var webcamNames = WebCamNames;
            if (webcamNames != null && webcamNames.Count > 0)
            {
                var possiblename = string.IsNullOrEmpty(webcamName)
                        ? string.IsNullOrEmpty(SelectedWebCamName) ? WebCamNames[0] : SelectedWebCamName
                        : webcamName;

                // Assigns only on a real change, compared ignoring case, because each assignment
                // raises WebcamStart and reopens the camera.
                if (string.Compare(SelectedWebCamName, possiblename, StringComparison.CurrentCultureIgnoreCase) != 0)
                    SelectedWebCamName = possiblename;

            }
            else
            {
                SelectedWebCamName = string.Empty;
            }
        }
        catch (Exception e)
        {
            logger.Info(e, "Failed to acquire webcam name");
        }
    }

    /// <summary>
    /// Sets WPFMediaKit's private static fields m_videoInputNames and m_videoInputDevices to null
    /// through reflection before reading VideoInputNames. A field that is not found is skipped, and
    /// any exception is logged while WebCamNames keeps its old value.
    /// </summary>
    private void InvalidateWebcamSourceList()
    {
        try
        {
            var multimediaUtilType = typeof(MultimediaUtil);
            var nameField = multimediaUtilType.GetField("m_videoInputNames", BindingFlags.NonPublic | BindingFlags.Static);
            if (nameField != null)
                nameField.SetValue(null, null);

            var devicesField = multimediaUtilType.GetField("m_videoInputDevices", BindingFlags.NonPublic | BindingFlags.Static);
            if (devicesField != null)
                devicesField.SetValue(null, null);

            WebCamNames = MultimediaUtil.VideoInputNames;
        }
        catch (Exception e)
        {
            logger.Info(e, "Failed to invalidate webcam source listing");
        }
    }

    /// <summary>
    /// OnPropertyChanged is raised on every assignment, while WebcamNamesIdentified is raised only
    /// on a change. For example, A then A again gives no event, A then A and B gives one, and two
    /// nulls in a row give none.
    /// </summary>
    public IList<string> WebCamNames
    {
        get => webCamNames;
        set
        {
            var changed = (webCamNames == null && value != null) ||
                          (webCamNames != null && value == null) ||
                          (webCamNames != null && !webCamNames.SequenceEqual(value));
            webCamNames = value;
            OnPropertyChanged(this, "WebCamNames");
            if (changed)
                WebcamNamesIdentified?.Invoke(this, WebCamNames);
        }
    }

    /// <summary>
    /// Every assignment recomputes WebcamAvailable, the icon and its brush. It then raises
    /// WebcamAttached followed by either WebcamStart or WebcamUnavailable, and sets webcamState to
    /// match, so a non-empty name always leaves the state Opened.
    /// </summary>
    public string SelectedWebCamName
    {
        get => selectedWebCamName;
        set
        {
            selectedWebCamName = value;
            OnPropertyChanged(this, "SelectedWebCamName");

            WebcamAvailable = !string.IsNullOrEmpty(value);
            QrCodeImageColor = !string.IsNullOrEmpty(value) ? CodebookBlueColor : RedColor;
            Image = !string.IsNullOrEmpty(value) ? QRCodePathData : WebcamPathData;
            WebcamAttached?.Invoke(this, value);

            if (WebcamAvailable)
            {
                WebcamStart?.Invoke(this, EventArgs.Empty);
                webcamState = WebcamState.Opened;
            }
            else
            {
                WebcamUnavailable?.Invoke(this, EventArgs.Empty);
                webcamState = WebcamState.Unavailable;
            }
        }
    }

    /// <summary>
    /// The webcam the capture window opens: the one the webcam watch selected.
    /// </summary>
    public string WebcamName => SelectedWebCamName;

    public Visibility ComboBoxVisibility
    {
        get => comboBoxVisibility;
        set
        {
            comboBoxVisibility = value;
            OnPropertyChanged(this, "ComboBoxVisibility");
        }
    }
    #endregion

    /// <summary>
    /// Opened and Closed are switched by ToggleWebcamCommand, and Unavailable is set when no webcam
    /// is selected.
    /// </summary>
    private enum WebcamState
    {
        Opened,
        Closed,
        Unavailable
    }
}
