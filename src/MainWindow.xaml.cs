/*
 * Code-behind of the main window, which runs a settings step that loads the database, cameras and
 * rooms and then shows live test pictures from the selected camera until sign-in. Frames are read
 * through OpenCV captures, shown in DeskTopImage and, in the reader step, decoded as QR codes.
 * Boolean fields coordinate the async loops, animations and timers: _showTestPicture,
 * _isRefreshing and _doOneAction drive the picture loop, and _isResizing guards both resizes and
 * brightness changes. A size change in the reader step cancels the scan, and two timers decide
 * when the reader restarts. Checking practices and picking a camera build the welcome text and
 * decide whether the sign-in button is enabled.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using SelviNo.Data;
using System.Windows.Threading;
using ZXing;
using ZXing.EmguCV;
using MessageBox = System.Windows.MessageBox;

namespace SelviNo
{

    public partial class MainWindow : System.Windows.Window
    {
        // Five DirectShow slots: GetAllCameras probes device indices 0 to 4.
        private const int CameraSlots = 5;

        /// <summary>
        /// Set in two places: by TryRedraw for a resize in the reader step, and by the two
        /// brightness handlers as their reentrancy guard. ResizeCompletionTimeoutTick reads it, and
        /// a brightness change is ignored while a resize has it set.
        /// </summary>
        private bool _isResizing;
        /// <summary>
        /// Loop condition of ShowTestPictures. Handlers clear it to stop the loop after its current
        /// pass and set it again before restarting the loop.
        /// </summary>
        private bool _showTestPicture = true;
        /// <summary>
        /// True while one RefreshTestPicture pass runs. The brightness handlers poll it so they
        /// change the slider only between frames.
        /// </summary>
        private bool _isRefreshing;
        private bool _isDraggingSlider;
        private bool _isScanningEnabled = true;
        /// <summary>
        /// Makes ShowTestPictures stop after a single pass. The camera combobox handler sets it for
        /// one refresh and clears it in its finally block.
        /// </summary>
        private bool _doOneAction;
        private bool _isLoading;
        private bool _isStartingQRReader;
        /// <summary>
        /// True during the settings step. TryRedraw and the resize timeout act only when it is
        /// false.
        /// </summary>
        private bool _isStepSettings = true;
        private bool _isDatabaseAvailable;
        /// <summary>
        /// Set first thing on close, so the picture loop and EndResize stop instead of starting new
        /// work.
        /// </summary>
        private bool _isClosing;
        /// <summary>
        /// While set, GetScreenPicture still shows frames but does not decode them.
        /// </summary>
        private bool _noRecurrency;
        private bool _isProduction = true;
        private bool _isSQLServer;
        private bool _usePatientPicture = true;
        private bool _useOperatorPicture = true;
        /// <summary>
        /// When set, a frame that held a QR code is also copied to QRCodeScannedImage.
        /// </summary>
        private bool _showScanPicture;

        /// <summary>
        /// Names of the checked practice checkboxes joined with " en ". It is empty when none is
        /// checked, and the sign-in button is then kept disabled.
        /// </summary>
        private string _practicesAvailable = string.Empty;
        private string _practicesChecked = string.Empty;
        private string _overRulePracticeName = string.Empty;
        private string _currentConnection = string.Empty;
        private string _currentDatabaseNameAndDirectory = string.Empty;
        private string _currentPathDatabase = string.Empty;
        private readonly string _registryPath = @"Software\MeldaVik\";
        // The deployment's key for the stored SQL Server password; it is not known here.
        private readonly string _encryptionKey = "<deployment-encryption-key>";
        /// <summary>
        /// Formats the last write time of the running executable as day-month-year with a leading "
        /// - ".
        /// </summary>
        private readonly string DateCompiled = " - " + File.GetLastWriteTime(Environment.ProcessPath).ToString("dd-MM-yyyy");

        /// <summary>
        /// Selected index of CameraCombobox. It indexes _availableCamera2CaptureID and, in the
        /// shown code, all the brightness arrays directly.
        /// </summary>
        private int _cameraComboboxListindex;
        /// <summary>
        /// Set from OptionsDurationCombobox as index × 1000, so index 3 gives 3000 ms.
        /// </summary>
        private int _circleWaitingMilliseconds = 5000;
        private int _circleWaitingDegrees;
        private int _circleWaitingInterval = 1;
        private double _splitterHorizontalHeightStepQRCode = 1;

        /// <summary>
        /// Indexed by capture ID, not by combobox index. Reach a slot through
        /// _availableCamera2CaptureID[_cameraComboboxListindex]. Slots may be null and are set to
        /// null on close.
        /// </summary>
        private readonly VideoCapture[] videoCaptures = new VideoCapture[CameraSlots];
        /// <summary>
        /// Maps a combobox index to the capture ID that selects the slot in videoCaptures.
        /// </summary>
        private readonly int[] _availableCamera2CaptureID = new int[CameraSlots];
        /// <summary>
        /// Last brightness applied per camera, indexed by combobox index. It is restored when that
        /// camera is picked again.
        /// </summary>
        private readonly double[] _brightnessSlider2CaptureID = new double[CameraSlots];
        private readonly double[] _brightnessSliderMinimum2CaptureID = new double[CameraSlots];
        private readonly double[] _brightnessSliderMaximum2CaptureID = new double[CameraSlots];
        private readonly double[] _brightnessSliderTickFrequency2CaptureID = new double[CameraSlots];
        /// <summary>
        /// False for a camera whose stored range has both minimum and maximum at or below zero, so
        /// its slider is hidden.
        /// </summary>
        private readonly bool[] _brightnessEnabled = new bool[CameraSlots];
        private readonly System.Windows.Controls.Image[] cameraImages = new System.Windows.Controls.Image[CameraSlots];

        /// <summary>
        /// Null until assigned. While it is null, the camera combobox handler only disables
        /// sign-in.
        /// </summary>
        private List<int> AvailableCameras;
        private List<Kamer> AllKamers;
        private List<Appointment> Appointments;

        private readonly QRCodeReaderViewModel _qrReader = new QRCodeReaderViewModel();
        private readonly ImageViewModel _imageVM = new ImageViewModel();
        private readonly IsMaximizedViewModel _maximizeVM;

        private readonly DispatcherTimer _resizeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        private readonly DispatcherTimer resizeDelayTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        private readonly DispatcherTimer resizeCompletionTimeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// Cancelled on a resize in the reader step and on close, to stop the running scan.
        /// </summary>
        private CancellationTokenSource _scanQRCodeCancellation;
        /// <summary>
        /// Non-null exactly while a ShowTestPictures loop runs. That is how a second call sees a
        /// loop running and returns.
        /// </summary>
        private CancellationTokenSource _showPicturesCancellation;
        private IInputElement _lastFocusedElement;
        private Snackbar BrightnessSnackImage;
        /// <summary>
        /// Restricted to QR codes, with TryHarder so that each decode spends more effort per frame.
        /// </summary>
        private readonly BarcodeReader _qrCodeReader = new BarcodeReader
        {
            Options = { PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE }, TryHarder = true }
        };

        public MainWindow()
        {
            // Must run first so that the named elements used below and in StartSettingsStep exist.
            InitializeComponent();

            // Takes the window state as it stands after the XAML has applied it.
            _maximizeVM = new IsMaximizedViewModel(WindowState);
            DataContext = new MainViewModel { QRCodeReader = _qrReader, ImageView = _imageVM, IsMaximized = _maximizeVM };

            // The timer stops itself before redrawing, so each Start gives exactly one TryRedraw
            // 200 ms later.
            _resizeTimer.Tick += (s, e) =>
            {
                _resizeTimer.Stop();
                TryRedraw();
            };
            resizeDelayTimer.Tick += ResizeDelayTimerTick;
            resizeCompletionTimeout.Tick += ResizeCompletionTimeoutTick;
            Closing += MainWindowClosing;

            // Runs without being awaited. The constructor returns once StartSettingsStep reaches
            // an await that does not complete at once.
            StartSettingsStep();
        }

        /// <summary>
        /// The settings step: database, cameras and rooms are loaded under the wait cursor, then
        /// the test pictures run until sign-in.
        /// </summary>
        private async void StartSettingsStep()
        {
            // Wait cursor for the whole load. It is cleared in GetAllKamers and not here.
            Mouse.OverrideCursor = Cursors.Wait;
            await ShowWaitingProgressBar();
            GetDatabaseProperties();
            // Kept for later steps. A failed check does not stop the camera and room loading
            // below.
            _isDatabaseAvailable = CheckDatabase();
            GetAllCameras();
            // GetAllKamers clears the wait cursor.
            GetAllKamers();
            HideWaitingProgressBar();
            // Returns only when the picture loop ends: the flag is cleared, the window closes or
            // the loop is cancelled.
            await ShowTestPictures();
        }

        private void SafeLog(string message)
        {
            // Swallows any failure of the logger, so logging from catch and finally blocks or
            // during close cannot throw again.
            try
            {
                Logger.Write(message);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs the test pictures of the settings step, one loop at a time: a call while a loop
        /// runs returns at once. The loop stops when _showTestPicture is cleared, the window closes
        /// or _showPicturesCancellation is cancelled, and after one pass when _doOneAction is set.
        /// </summary>
        private async Task ShowTestPictures()
        {
            if (_showPicturesCancellation != null)
            {
                return;
            }
            // The token is taken once, so the Task.Delay below and RefreshTestPicture see the same
            // cancellation.
            _showPicturesCancellation = new CancellationTokenSource();
            CancellationToken token = _showPicturesCancellation.Token;
            try
            {
                while (_showTestPicture && !_isClosing && !token.IsCancellationRequested)
                {
                    // The brightness handlers wait for this to fall back to false before they
                    // touch the slider.
                    _isRefreshing = true;
                    await RefreshTestPicture(token);
                    _isRefreshing = false;
                    if (_doOneAction)
                    {
                        break;
                    }
                    // A cancelled token makes the delay throw OperationCanceledException, which
                    // the catch below swallows as a normal end.
                    await Task.Delay(100, token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                _isRefreshing = false;
                // The field is cleared before Dispose, so a later call can start a fresh loop and
                // no code reaches a disposed source through the field.
                CancellationTokenSource source = _showPicturesCancellation;
                _showPicturesCancellation = null;
                source.Dispose();
            }
        }

        /// <summary>
        /// Reads one frame of the selected camera and shows it in DeskTopImage; null when the
        /// camera gives none. A cancelled token ends in OperationCanceledException.
        /// </summary>
        private async Task<Mat> ShowCameraFrame(CancellationToken token)
        {
            // Yields to the dispatcher and throws at once when the token is already cancelled,
            // before any frame is read.
            await Task.Delay(1, token);
            // Two-step lookup: the combobox index gives the capture ID, and the capture ID gives
            // the slot.
            VideoCapture capture = videoCaptures[_availableCamera2CaptureID[_cameraComboboxListindex]];
            Mat frame = new Mat();
            // The || order matters: Read runs only on an open capture, and an empty read counts as
            // no frame. The Mat is disposed on every null return.
            if (capture == null || !capture.IsOpened || !capture.Read(frame) || frame.IsEmpty)
            {
                frame.Dispose();
                return null;
            }
            // Only the wrapper is disposed here. The caller owns the returned Mat and must dispose
            // it, as both GetScreenPicture methods do.
            using (var image = new Image<Bgr, byte>(frame))
            {
                DeskTopImage.Source = ConvertToBitmapImage(image);
            }
            return frame;
        }

        /// <summary>
        /// Keeps the picture live without decoding it. The frame is disposed at once and the result
        /// is always string.Empty.
        /// </summary>
        private async Task<string> GetScreenPictureEmpty(CancellationToken token)
        {
            (await ShowCameraFrame(token))?.Dispose();
            return string.Empty;
        }

        /// <summary>
        /// Shows one frame and returns the text of the QR code in it, or string.Empty. Frames
        /// taken while _noRecurrency is set are not decoded.
        /// </summary>
        private async Task<string> GetScreenPicture(CancellationToken token)
        {
            using Mat frame = await ShowCameraFrame(token);
            // A missing frame and a frame taken under _noRecurrency give the same empty result as
            // a frame without a code.
            if (frame == null || _noRecurrency)
            {
                return string.Empty;
            }
            // Decodes the same Mat that was just displayed, so the text matches the picture on
            // screen.
            Result result = _qrCodeReader.Decode(frame);
            if (result == null)
            {
                return string.Empty;
            }
            if (_showScanPicture)
            {
                // Reuses the source set by ShowCameraFrame, so the scanned image shows the frame
                // that held the code.
                QRCodeScannedImage.Source = DeskTopImage.Source;
                QRCodeScannedImage.Visibility = Visibility.Visible;
            }
            return result.Text;
        }

        /// <summary>
        /// Redraws after a size change. In the reader step it also stops the scan; the reader
        /// restarts 300 ms after the last change.
        /// </summary>
        private void TryRedraw()
        {
            try
            {
                // The resize logic runs only in the reader step, and not while the reader is
                // starting or the window closes. Only the overlay sizing below runs in the other
                // cases.
                if (!_isStepSettings && !_isStartingQRReader && !_isClosing)
                {
                    _isResizing = true;
                    // Stops the running scan so it does not decode frames while the layout changes
                    // size.
                    _scanQRCodeCancellation?.Cancel();
                    StatusText.Text = LanguageResourcesBase.IsResizing;
                    // Stop then Start restarts the 300 ms count. Within a burst of size changes,
                    // only the last change leads to EndResize.
                    resizeDelayTimer.Stop();
                    resizeDelayTimer.Start();
                    // Restarted on each change too. It fires 10 s after the last change if the
                    // delay timer has not ended the resize.
                    resizeCompletionTimeout.Stop();
                    resizeCompletionTimeout.Start();
                }
                // Forces layout first, so ActualHeight and ActualWidth below give the new image
                // size rather than the old one.
                UpdateLayout();
                // The overlay canvas is kept the same size as the displayed image.
                CanvasOverlay.Height = DeskTopImage.ActualHeight;
                CanvasOverlay.Width = DeskTopImage.ActualWidth;
            }
            catch (Exception ex)
            {
                SafeLog("TryRedraw: " + ex.Message);
            }
        }

        private void ResizeDelayTimerTick(object sender, EventArgs e)
        {
            // Stopped so that each burst of size changes ends in one EndResize.
            resizeDelayTimer.Stop();
            EndResize(LanguageResourcesBase.IsResizing_Ready);
        }

        /// <summary>
        /// The timeout also runs while a scan goes on; it acts only on a resize that never
        /// completed.
        /// </summary>
        private void ResizeCompletionTimeoutTick(object sender, EventArgs e)
        {
            resizeCompletionTimeout.Stop();
            // Acts only while a resize in the reader step is still open. If the delay timer has
            // already ended it, _isResizing is false and nothing happens.
            if (_isResizing && !_isStepSettings)
            {
                // Stopped so the delay timer cannot call EndResize a second time.
                resizeDelayTimer.Stop();
                EndResize(LanguageResourcesBase.IsResizing);
            }
        }

        private void EndResize(string status)
        {
            // Stopped on every path, so the 10 s timeout cannot fire after the resize has ended.
            resizeCompletionTimeout.Stop();
            if (_isClosing)
            {
                // No restart during close, because the captures are being released.
                return;
            }
            _isResizing = false;
            StatusText.Text = status;
            // Not awaited here, so EndResize returns before InitializeAsync finishes.
            InitializeAsync();
        }

        private void MainWindowClosing(object sender, CancelEventArgs e)
        {
            // Set before anything is cancelled, so loops that wake from the cancellation see the
            // window as closing.
            _isClosing = true;
            _scanQRCodeCancellation?.Cancel();
            _showPicturesCancellation?.Cancel();
            // Each slot is released, disposed and set to null. Later reads then find null, and
            // ShowCameraFrame returns null instead of reading a freed capture.
            for (int i = 0; i < videoCaptures.Length; i++)
            {
                videoCaptures[i]?.Release();
                videoCaptures[i]?.Dispose();
                videoCaptures[i] = null;
            }
            // The close is not cancelled; e.Cancel is left as is.
            SafeLog("Afsluiten van MeldaVik QR-code lezer");
        }

        /// <summary>
        /// Handles the end of a brightness drag by animating the slider to its final value and then
        /// pushing that value to the selected camera. _isResizing works as a reentrancy guard: a
        /// second drag that ends while the flag is set is ignored. The animation's Completed
        /// callback clears the flag, and so does finally, as in RoundedBorderMouseDown, so an
        /// exception or a replaced animation does not leave it set.
        /// </summary>
        private async void BrightnessSliderDragCompleted(object sender, DragCompletedEventArgs e)
        {
            try
            {
                if (!_isResizing)
                {
                    // This also blocks TryRedraw's resize state from being taken twice. A drag
                    // that ends during an open resize in the reader step is ignored.
                    _isResizing = true;
                    // Stops the picture loop after its current pass; the loop restarts in the
                    // animation's Completed handler.
                    _showTestPicture = false;

                    while (_isRefreshing)
                    {
                        await Task.Delay(10);
                    }

                    double sliderValue = BrightnessSlider.Value;
                    _isDraggingSlider = false; // Stop drag-processing

                    if (sender is Slider slider)
                    {
                        // The drag has already moved the value, so the target is the current value,
                        // taken as a fraction of the range. Example: Min -64, Max 64, Value 0 gives
                        // 64 / 128 = 0.5, so the new value is -64 + 128 × 0.5 = 0.
                        double wheelPercentage = (slider.Value - slider.Minimum) / (slider.Maximum - slider.Minimum); // Bereken het percentage van de huidige waarde
                        // Clamps the fraction to 0 through 1, so newValue never leaves the
                        // slider's range.
                        wheelPercentage = Math.Max(0, Math.Min(1, wheelPercentage));
                        double newValue = slider.Minimum + (slider.Maximum - slider.Minimum) * wheelPercentage; // Bereken de nieuwe waarde op basis van het percentage

                        // Maak een animatie voor de Value-eigenschap
                        DoubleAnimation animation = new DoubleAnimation
                        {
                            From = slider.Value,
                            To = newValue,
                            Duration = TimeSpan.FromMilliseconds(1300),
                            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                        };

                        // Runs after the 1300 ms animation, which is after the handler has
                        // returned. The flags reset here therefore act on whatever state exists at
                        // that moment.
                        animation.Completed += async (s, p) =>
                        {
                            // Stel de uiteindelijke waarde in nadat de animatie is voltooid
                            slider.Value = newValue;
                            slider.UpdateLayout(); // Forceer een zichtbare update

                            // Pas de helderheid toe op de camera
                            if (this.videoCaptures[_availableCamera2CaptureID[_cameraComboboxListindex]] != null && this.videoCaptures[_availableCamera2CaptureID[_cameraComboboxListindex]].IsOpened)
                            {
                                // The capture is looked up again at completion time. If the
                                // selection changed during the animation, the new selection
                                // receives the value.
                                videoCaptures[_availableCamera2CaptureID[_cameraComboboxListindex]].Set(CapProp.Brightness, newValue);
                            }

                            // Stored per combobox index, so picking this camera again restores the
                            // value.
                            this._brightnessSlider2CaptureID[_cameraComboboxListindex] = newValue;

                            _isResizing = false;
                            _showTestPicture = true;

                            // Returns at once if a loop is already running.
                            await ShowTestPictures();
                        };

                        // Start de animatie in de slider
                        await slider.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            slider.BeginAnimation(RangeBase.ValueProperty, animation);

                        }));

                        // Keeps the handler and _isResizing for 1 s. The 1300 ms animation ends
                        // about 300 ms after finally has already cleared the flag.
                        await Task.Delay(1000);
                    }
                    else
                    {
                        // Reached when the event comes from something other than a Slider. The
                        // error is logged and shown, and finally still runs.
                        SafeLog("BrightnessSliderDragCompleted: slider == null");
                        MessageBox.Show($"Fout bij het aanpassen van de helderheid: ", "MeldaVik", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                SafeLog("BrightnessSliderDragCompleted: " + ex.Message);
                MessageBox.Show($"Fout bij het aanpassen van de helderheid: " + ex.Message, "MeldaVik", MessageBoxButton.OK, MessageBoxImage.Error);
                // After an error, the picture loop stays off until another handler sets the flag
                // again.
                _showTestPicture = false;
            }
            finally
            {
                // Moves focus through the window and status bar, leaving it on the slider.
                this.Focus();
                StatusBar.Focus();
                BrightnessSlider.Focus();
                _isResizing = false;
            }
        }

        /// <summary>
        /// Clicking on the rounded border jumps the slider to the clicked spot with the same
        /// animation. As in the drag handler, finally always clears _isResizing here.
        /// </summary>
        private async void RoundedBorderMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (!_isResizing)
                {
                    _isResizing = true;
                    _showTestPicture = false;

                    // Waits for the current frame so that the brightness change lands between two
                    // picture passes.
                    while (_isRefreshing)
                    {
                        await Task.Delay(10);
                    }

                    if (this.FindName("BrightnessSlider") is Slider slider)
                    {
                        // Bepaal de klikpositie relatief tot de slider
                        Point clickPosition = e.GetPosition(slider);
                        // Example: a click at X = 150 on a 300-wide slider gives 0.5. With Min -64
                        // and Max 64 that is -64 + 128 × 0.5 = 0.
                        double clickWheelPercentage = clickPosition.X / slider.ActualWidth;
                        // Clicks past either end of the slider clamp to its minimum or maximum.
                        clickWheelPercentage = Math.Max(0, Math.Min(1, clickWheelPercentage));
                        double newValue = slider.Minimum + (slider.Maximum - slider.Minimum) * clickWheelPercentage;

                        // Begrens de nieuwe waarde binnen het minimum en maximum
                        newValue = Math.Max(_brightnessSliderMinimum2CaptureID[_cameraComboboxListindex], Math.Min(_brightnessSliderMaximum2CaptureID[_cameraComboboxListindex], newValue));

                        // Maak een animatie voor de Value-eigenschap
                        DoubleAnimation animation = new DoubleAnimation
                        {
                            From = slider.Value,
                            To = newValue,
                            Duration = TimeSpan.FromMilliseconds(1300),
                            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                        };

                        // Voeg een Completed-event toe om de uiteindelijke waarde in te stellen en de helderheid toe te passen
                        e.Handled = true;
                        animation.Completed += async (s, p) =>
                        {
                            slider.Value = newValue;
                            slider.UpdateLayout(); // Forceer update van de slider

                            // Pas de helderheid toe op de camera
                            if (this.videoCaptures[_availableCamera2CaptureID[_cameraComboboxListindex]] != null && this.videoCaptures[_availableCamera2CaptureID[_cameraComboboxListindex]].IsOpened)
                            {
                                // Applied to the capture that is selected when the animation
                                // completes.
                                videoCaptures[_availableCamera2CaptureID[_cameraComboboxListindex]].Set(CapProp.Brightness, newValue);
                            }

                            this._brightnessSlider2CaptureID[_cameraComboboxListindex] = newValue;

                            // Reset here and again in finally; whichever runs first clears the
                            // guard.
                            _isResizing = false;
                            _showTestPicture = true;

                            await ShowTestPictures();
                        };

                        // Start de animatie in de slider
                        await slider.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            slider.BeginAnimation(RangeBase.ValueProperty, animation);
                        }));

                        // Holds the handler for 1 s, while the animation runs for 1300 ms.
                        await Task.Delay(1000);
                    }
                    else
                    {
                        SafeLog("RoundedBorderMouseDown: slider == null");
                        MessageBox.Show($"Fout bij het aanpassen van de helderheid: ", "MeldaVik", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                SafeLog("RoundedBorderMouseDown: " + ex.Message);
                MessageBox.Show($"Fout bij het aanpassen van de helderheid: " + ex.Message, "MeldaVik", MessageBoxButton.OK, MessageBoxImage.Error);
                _showTestPicture = false;
            }
            finally
            {
                this.Focus();
                StatusBar.Focus();
                // Focus ends on the rounded border rather than on the slider.
                RoundedBorder.Focus();
                _isResizing = false;
            }
        }

        private void OptionsPracticeNameTextTextChanged(object sender, TextChangedEventArgs e)
        {
            // A typed practice name replaces the welcome text; an empty box falls back to the
            // checked practices.
            SetTextInTextBox(OptionsPracticeNameText.Text);
        }

        private void SetTextInTextBox(string newtext)
        {
            // With no typed name, the welcome uses the checked practices or, when none are
            // checked, the generic practice word.
            if (string.IsNullOrEmpty(newtext))
            {
                if (!string.IsNullOrEmpty(_practicesAvailable))
                {
                    this.SettingsWelcomeText.Text = string.Format(LanguageResourcesBase.Welcome_In, _practicesAvailable);
                }
                else
                {
                    this.SettingsWelcomeText.Text = string.Format(LanguageResourcesBase.Welcome_In, LanguageResourcesBase.Welcome_In_Practice);
                }
            }
            else
            {
                this.SettingsWelcomeText.Text = newtext;
            }
        }

        private async void CameraComboboxSelectionChangedAsync(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                int intCameraCombobox = CameraCombobox.SelectedIndex;
                // SelectedIndex is -1 when the selection is cleared. AvailableCameras is null
                // before the cameras are assigned. In both cases only sign-in is disabled.
                if (intCameraCombobox != -1 && this.AvailableCameras != null)
                {
                    this._practicesAvailable = string.Empty;
                    this.InloggenButton.IsEnabled = _isScanningEnabled;

                    // One-based counter, read through pa - 1. Only CheckBox children count.
                    for (int pa = 1; pa <= StackPanelPracticesAvailable.Children.Count; pa++)
                    {
                        if (StackPanelPracticesAvailable.Children[pa - 1] is CheckBox checkBox)
                        {
                            if (checkBox.IsChecked == true)
                            {
                                // Each checked name is followed by " en " (4 characters), which is
                                // trimmed below.
                                _practicesAvailable = _practicesAvailable + checkBox.Content?.ToString() + " en ";
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(_practicesAvailable))
                    {
                        // Drops the trailing " en ": "A en B en " becomes "A en B".
                        _practicesAvailable = _practicesAvailable[..^4];
                        this.SettingsWelcomeText.Text = string.Format(LanguageResourcesBase.Welcome_In, _practicesAvailable);

                        // Recorded before any capture lookup, because all later indexing uses this
                        // field.
                        _cameraComboboxListindex = intCameraCombobox; // Since only 1 camera can be active at the same time.

                        //highlight camera selected
                        foreach (var block in CamerasRichTextBox.Document.Blocks)
                        {
                            if (block is Paragraph paragraph)
                            {
                                foreach (var inline in paragraph.Inlines)
                                {
                                    if (inline is Run run)
                                    {
                                        // Runs are matched by tag. The selected camera's run turns
                                        // bold dark blue, its warning run turns red, and every
                                        // other run turns grey and normal weight.
                                        if (run.Tag?.ToString() == $"styledRun{intCameraCombobox}")
                                        {
                                            run.Foreground = Brushes.DarkBlue;
                                            run.FontWeight = FontWeights.Bold;
                                        }
                                        else if (run.Tag?.ToString() == $"styledRunWarning{intCameraCombobox}")
                                        {
                                            run.Foreground = Brushes.Red;
                                        }
                                        else
                                        {
                                            run.Foreground = Brushes.DarkGray;
                                            run.FontWeight = FontWeights.Normal;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Same highlighting as above, without changing the welcome text, because
                        // no practice is checked.
                        _cameraComboboxListindex = intCameraCombobox; // Since only 1 camera can be active at the same time.

                        //highlight camera selected
                        foreach (var block in CamerasRichTextBox.Document.Blocks)
                        {
                            if (block is Paragraph paragraph)
                            {
                                foreach (var inline in paragraph.Inlines)
                                {
                                    if (inline is Run run)
                                    {
                                        if (run.Tag?.ToString() == $"styledRun{intCameraCombobox}")
                                        {
                                            run.Foreground = Brushes.DarkBlue;
                                            run.FontWeight = FontWeights.Bold;
                                        }
                                        else if (run.Tag?.ToString() == $"styledRunWarning{intCameraCombobox}")
                                        {
                                            run.Foreground = Brushes.Red;
                                        }
                                        else
                                        {
                                            run.Foreground = Brushes.DarkGray;
                                            run.FontWeight = FontWeights.Normal;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Stops the picture loop while the slider is reconfigured. The animation's
                    // Completed handler or the finally block turns it back on.
                    _showTestPicture = false;

                    using Mat image = new Mat();

                    // The range below is loaded only when the capture is open and gives a
                    // non-empty frame. Otherwise the slider keeps its previous settings.
                    if (this.videoCaptures[_availableCamera2CaptureID[_cameraComboboxListindex]] != null && this.videoCaptures[_availableCamera2CaptureID[_cameraComboboxListindex]].IsOpened)
                    {
                        this.videoCaptures[_availableCamera2CaptureID[_cameraComboboxListindex]].Read(image);
                        if (!image.IsEmpty)
                        {
                            if (this.FindName("BrightnessSlider") is Slider slider)
                            {
                                // The range is loaded from this camera's stored values before the
                                // animation, so the clamp below and the slider agree.
                                slider.Minimum = this._brightnessSliderMinimum2CaptureID[_cameraComboboxListindex];
                                slider.Maximum = this._brightnessSliderMaximum2CaptureID[_cameraComboboxListindex];
                                slider.TickFrequency = this._brightnessSliderTickFrequency2CaptureID[_cameraComboboxListindex];

                                double newValue = this._brightnessSlider2CaptureID[_cameraComboboxListindex];
                                newValue = Math.Max(_brightnessSliderMinimum2CaptureID[_cameraComboboxListindex], Math.Min(_brightnessSliderMaximum2CaptureID[_cameraComboboxListindex], newValue));  // Begrens de nieuwe waarde binnen het minimum en maximum

                                DoubleAnimation animation = new DoubleAnimation
                                {
                                    From = slider.Value,
                                    To = newValue,
                                    Duration = TimeSpan.FromMilliseconds(300),
                                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                                };

                                animation.Completed += (s, p) =>
                                {
                                    slider.Value = newValue;
                                    slider.UpdateLayout(); // Forceer update van de slider

                                    // Pas de helderheid toe op de camera
                                    VideoCapture? videoCapture = this.videoCaptures[_availableCamera2CaptureID[_cameraComboboxListindex]];
                                    // The capture is looked up again at completion and is skipped
                                    // when null or closed.
                                    if (videoCapture?.IsOpened == true)
                                    {
                                        videoCapture.Set(CapProp.Brightness, newValue);
                                    }
                                    this._brightnessSlider2CaptureID[_cameraComboboxListindex] = newValue;

                                    _showTestPicture = true;
                                };

                                // Start de animatie in de slider
                                slider.BeginAnimation(RangeBase.ValueProperty, animation);

                                await Task.Delay(1000);

                                // A stored range with both ends at or below zero is treated as no
                                // adjustable brightness. The slider is hidden, and the panel
                                // shrinks to one 22-high line for the label.
                                if (slider.Minimum <= 0 && slider.Maximum <= 0)
                                {
                                    this._brightnessEnabled[intCameraCombobox] = false;
                                    this.SliderLabel.Content = "Helderheid ingesteld via pc";
                                    slider.IsEnabled = false;
                                    this.RoundedBorder.Visibility = Visibility.Hidden;
                                    slider.Visibility = Visibility.Hidden;
                                    this.SliderStackPanel.Height = 22;
                                    this.BrightnessSlider.Focus();
                                }
                                else
                                {
                                    this._brightnessEnabled[intCameraCombobox] = true;
                                    this.SliderLabel.Content = string.Format(LanguageResourcesBase.AdjustBrightness, (intCameraCombobox + 1).ToString());
                                    this.RoundedBorder.Visibility = Visibility.Visible;
                                    slider.Visibility = Visibility.Visible;
                                    // NaN restores automatic height for the visible slider.
                                    this.SliderStackPanel.Height = double.NaN;
                                    this.CameraCombobox.Focus();
                                }

                                // True only when the animation's Completed handler has already
                                // run.
                                if (_showTestPicture)
                                {
                                    // Requests a single pass. If a loop is already running,
                                    // ShowTestPictures returns at once and this flag ends that
                                    // loop after its next pass.
                                    _doOneAction = true;
                                    await ShowTestPictures();

                                    foreach (var block in CamerasRichTextBox.Document.Blocks)
                                    {
                                        if (block is Paragraph paragraph)
                                        {
                                            foreach (var inline in paragraph.Inlines)
                                            {
                                                if (inline is Run run)
                                                {
                                                    if (run.Tag?.ToString() == $"styledRun{_cameraComboboxListindex}")
                                                    {
                                                        // Takes the position of the selected camera's run
                                                        // and scrolls the camera list by its top.
                                                        Rect rect = run.ContentStart.GetCharacterRect(LogicalDirection.Forward);
                                                        ScrollViewer scrollViewer = GetScrollViewer(CamerasRichTextBox);

                                                        if (scrollViewer != null)
                                                        {
                                                            scrollViewer.ScrollToVerticalOffset(rect.Top);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                SafeLog("RoundedBorderMouseDown: slider == null");
                                MessageBox.Show($"Fout bij het aanpassen van de helderheid: ", "MeldaVik", MessageBoxButton.OK, MessageBoxImage.Error);
                                // Without a slider, brightness is marked not adjustable for this
                                // camera, and the controls are hidden as in the range check above.
                                this._brightnessEnabled[intCameraCombobox] = false;
                                this.SliderLabel.Content = "Helderheid instellingen pc";
                                this.BrightnessSlider.IsEnabled = false;
                                this.RoundedBorder.Visibility = Visibility.Hidden;
                                this.BrightnessSlider.Visibility = Visibility.Hidden;
                                this.SliderStackPanel.Height = 22;
                                return;
                            }
                        }
                    }
                }
                else
                {
                    // No selection, or no cameras yet, means sign-in stays off.
                    this.InloggenButton.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                this.SafeLog("CameraCombobox_SelectionChanged: " + ex.Message);
            }
            finally
            {
                // With no practice checkboxes at all, sign-in depends only on _isScanningEnabled.
                if (StackPanelPracticesAvailable.Children.Count == 0)
                {
                    this.InloggenButton.IsEnabled = _isScanningEnabled;
                }
                else
                {
                    // Holds the joined names from the try block. It is empty when no practice was
                    // checked or when the try block ended early.
                    if (string.IsNullOrEmpty(this._practicesAvailable))
                    {
                        this.InloggenButton.IsEnabled = false;
                    }
                    else
                    {
                        this.InloggenButton.IsEnabled = (CameraCombobox.SelectedIndex > -1 && _isScanningEnabled);

                        // Rebuilt from the checkboxes, so the enable decision follows their
                        // current state.
                        _practicesAvailable = string.Empty;

                        for (int pa = 1; pa <= StackPanelPracticesAvailable.Children.Count; pa++)
                        {
                            if (StackPanelPracticesAvailable.Children[pa - 1] is CheckBox checkBox)
                            {
                                if (checkBox.IsChecked == true)
                                {
                                    _practicesAvailable = _practicesAvailable + checkBox.Content?.ToString() + " en ";
                                }
                            }
                        }

                        if (!string.IsNullOrEmpty(_practicesAvailable))
                        {
                            _practicesAvailable = _practicesAvailable[..^4];
                            this.InloggenButton.IsEnabled = _isScanningEnabled;
                        }
                        else
                        {
                            this.InloggenButton.IsEnabled = false;
                        }
                    }
                }

                // Clears the one-pass request and turns the continuous loop back on.
                _doOneAction = false;
                _showTestPicture = true;

                // Starts the loop again. If one still runs, the call returns at once and that loop
                // continues.
                await ShowTestPictures();
            }
        }

        private void OptionsDurationComboboxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                int intOptionsDurationCombobox = OptionsDurationCombobox.SelectedIndex;

                if (intOptionsDurationCombobox != -1)
                {
                    // The combobox index is the number of seconds: index 0 gives 0 ms and index 5
                    // gives 5000 ms.
                    _circleWaitingMilliseconds = intOptionsDurationCombobox * 1000;

                    // Checked for null because the handler can run before the text block is
                    // assigned.
                    if (this.ProgressPercentageText != null)
                    {
                        // Shows the selected index, which is the number of seconds.
                        this.ProgressPercentageText.Text = intOptionsDurationCombobox.ToString();
                        this.ProgressPercentageText.UpdateLayout();
                    }
                }
            }
            catch (Exception ex)
            {
                this.SafeLog("OptionsDurationComboboxSelectionChanged: " + ex.Message);
            }
        }

        private void CheckBoxChecked(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox checkBox)
            {
                // Clears any earlier message, so only the current selection state is shown.
                SettingsRichTextBox.Visibility = Visibility.Hidden;
                SettingsRichTextBox.Document.Blocks.Clear();
                SettingsRichTextBox.Document = new FlowDocument();

                this._practicesAvailable = string.Empty;
                // Initial state: enabled when a camera is selected and scanning is on. The
                // no-practice branch below overrides it.
                this.InloggenButton.IsEnabled = (CameraCombobox.SelectedIndex > -1 && _isScanningEnabled);

                for (int pa = 1; pa <= StackPanelPracticesAvailable.Children.Count; pa++)
                {
                    if (StackPanelPracticesAvailable.Children[pa - 1] is CheckBox practiceCheckBox)
                    {
                        if (practiceCheckBox.IsChecked == true)
                        {
                            _practicesAvailable = _practicesAvailable + practiceCheckBox.Content?.ToString() + " en ";
                        }
                    }
                }

                if (!string.IsNullOrEmpty(_practicesAvailable))
                {
                    // Drops the trailing 4-character " en " separator.
                    _practicesAvailable = _practicesAvailable[..^4];
                    this.SettingsWelcomeText.Text = string.Format(LanguageResourcesBase.Welcome_In, _practicesAvailable);
                }
                else
                {
                    // With no practice checked, the welcome falls back to the generic word, and a
                    // two-part notice is shown in SettingsRichTextBox.
                    this.SettingsWelcomeText.Text = string.Format(LanguageResourcesBase.Welcome_In, LanguageResourcesBase.Welcome_In_Practice);

                    string setText = LanguageResourcesBase.Practice_NotSelected;

                    Paragraph paragraph1 = new Paragraph();
                    Run run1 = new Run(setText);
                    run1.FontSize = 20;
                    run1.Foreground = new SolidColorBrush(Colors.DarkBlue);
                    paragraph1.Inlines.Add(run1);

                    TextRange textRange1 = new TextRange(ResultRichTextBox.Selection.Start, ResultRichTextBox.Selection.End);
                    textRange1.ApplyPropertyValue(TextElement.FontSizeProperty, 20.0);

                    Run run3 = new Run(LanguageResourcesBase.Practice_NoLocation);
                    run3.FontSize = 18;
                    run3.FontStyle = FontStyles.Italic;
                    run3.Foreground = new SolidColorBrush(Colors.Red);
                    paragraph1.Inlines.Add(run3);

                    TextRange textRange2 = new TextRange(ResultRichTextBox.Selection.Start, ResultRichTextBox.Selection.End);
                    textRange2.ApplyPropertyValue(TextElement.FontSizeProperty, 20.0);

                    SettingsRichTextBox.Document.Blocks.Add(paragraph1);
                    SettingsRichTextBox.Visibility = Visibility.Visible;

                    // Sign-in stays off until at least one practice is checked.
                    this.InloggenButton.IsEnabled = false;
                }

                // Keeps the joined list of checked names, or empty when none is checked.
                _practicesChecked = _practicesAvailable;

                // A typed practice name takes precedence over the welcome text built above.
                if (!string.IsNullOrEmpty(OptionsPracticeNameText.Text))
                {
                    this.SettingsWelcomeText.Text = OptionsPracticeNameText.Text;
                }
            }
        }
    }
}
