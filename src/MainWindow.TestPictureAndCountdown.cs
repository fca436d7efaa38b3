/*
 * Tests every available camera by reading one frame from it, sorting the frame into usable or
 * suspect, and reporting the result in the status bar and in a rich-text list of cameras. It also
 * draws a timed countdown ring: ShowWaitingCircle advances the shared _circleWaitingDegrees field
 * one degree at a time, paces itself with a stopwatch and redraws the ring through FillCircle.
 * Both long-running methods check the window-wide _isClosing and _isResizing flags so they can
 * stop early. The nested view models raise property-change notifications for image size and for
 * the window's maximized state. The window event handlers feed the resize timer and that
 * maximized-state view model.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Packaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

// Emgu CV - gratis
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using SelviNo.Data;

namespace SelviNo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The returned string is empty on every path; the results go to the status bar, the camera
        /// text box and the preview snackbar instead. Task.Delay throws when the token is
        /// cancelled, so a cancellation during one of those short delays ends in the outer catch
        /// rather than in the plain early returns.
        /// </summary>
        private async Task<string> RefreshTestPicture(CancellationToken token)
        {
            try
            {
                // With no cameras, during a resize or when the test picture is switched off, the
                // method returns before touching any status control, so the previous status text
                // stays on screen.
                if (AvailableCameras == null || AvailableCameras.Count == 0)
                {
                    return string.Empty;
                }

                if (_isClosing || _isResizing)
                {
                    return string.Empty;
                }

                if (_isClosing || token.IsCancellationRequested)
                {
                    return string.Empty;
                }

                if (!_showTestPicture)
                {
                    return string.Empty;
                }

                string label = string.Empty;
                string labelError = string.Empty;
                int camerasEnabled = 0;
                // The index i counts the entries of AvailableCameras; _availableCamera2CaptureID
                // maps it to the slot in videoCaptures. Messages show i + 1, so the first camera
                // is reported as "Camera 1".
                for (int i = 0; i < AvailableCameras.Count; i++)
                {
                    if (token.IsCancellationRequested)
                    {
                        return string.Empty;
                    }

                    // A resize that starts partway through skips the remaining cameras without
                    // ending the loop, and a skipped camera adds nothing to label or labelError.
                    if (_isResizing)
                    {
                        continue;
                    }

                    if (_showTestPicture)
                    {
                        using (var frame = new Mat())
                        {
                            if (frame == null)
                            {
                                continue;
                            }

                            if (_isClosing)
                            {
                                continue;
                            }

                            VideoCapture capture = videoCaptures[_availableCamera2CaptureID[i]];
                            if (capture != null && capture.IsOpened)
                            {
                                await Task.Delay(1, token);
                                if (token.IsCancellationRequested)
                                {
                                    return string.Empty;
                                }

                                // Read fills the existing Mat; when no image comes back the frame
                                // is left empty and the else branch below logs it.
                                capture.Read(frame);
                                await Task.Delay(1, token);
                                if (frame != null && !frame.IsEmpty && !token.IsCancellationRequested)
                                {
                                    // CvInvoke.Mean gives one average per channel (V0 to V2 for a
                                    // BGR frame). A flat grey frame averaging 127, 127, 127 passes
                                    // the first test below.
                                    var meanIntensity_Infrared = CvInvoke.Mean(frame);

                                    // Controleer of het een infraroodcamera is
                                    bool isInfraredCamera = Math.Abs(meanIntensity_Infrared.V0 - 127) < 5 &&
                                                           Math.Abs(meanIntensity_Infrared.V1 - 127) < 5 &&
                                                           Math.Abs(meanIntensity_Infrared.V2 - 127) < 5;

                                    // The second test also flags a nearly black frame. Averages of
                                    // 3, 4 and 2, for example, are all below 10.
                                    if (!isInfraredCamera)
                                    {
                                        isInfraredCamera = meanIntensity_Infrared.V0 < 10 &&
                                                           meanIntensity_Infrared.V1 < 10 &&
                                                           meanIntensity_Infrared.V2 < 10;
                                    }

                                    double nonZeroPixels = -1;
                                    // Converteer naar grijs om infraroodbeelden te verwerken
                                    using (var grayFrame = new Mat())
                                    {
                                        // The conversion to grey expects a three-channel BGR
                                        // frame. If it throws, the outer catch ends the pass for
                                        // all cameras.
                                        CvInvoke.CvtColor(frame, grayFrame, ColorConversion.Bgr2Gray);

                                        // Tel niet-nulpixels om te controleren op lege beelden
                                        nonZeroPixels = CvInvoke.CountNonZero(grayFrame);
                                    }

                                    // Variatie in de pixelwaarden berekenen
                                    bool isLowColorVariance = false;
                                    // The spread is measured only when at least one grey pixel is
                                    // non-zero. An all-black frame keeps isLowColorVariance false
                                    // and is reported by the first branch below.
                                    if (nonZeroPixels != 0) // is immers wel een camera aanwezig.
                                    {
                                        double totalVariance = 0.0;
                                        using (var stdDev = new Mat())
                                        using (var mean = new Mat())
                                        {
                                            // Bereken de gemiddelde standaarddeviatie van het beeld
                                            CvInvoke.MeanStdDev(frame, mean, stdDev);

                                            // Konverteer de standaarddeviatie naar een double array
                                            double[,] stdDevData = (double[,])stdDev.GetData(true);

                                            // Som van de standaarddeviaties van alle kanalen
                                            try
                                            {
                                                // MeanStdDev yields one standard deviation per
                                                // channel, so this sums three values for a BGR
                                                // frame. Deviations of 4, 5 and 5 total 14, which is
                                                // below 15, so the frame counts as low variance.
                                                for (int rij = 0; rij < stdDevData.GetLength(0); rij++)
                                                {
                                                    for (int kolom = 0; kolom < stdDevData.GetLength(1); kolom++)
                                                    {
                                                        totalVariance += stdDevData[rij, kolom];
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                            }

                                            // Controleer of de variatie te laag is
                                            isLowColorVariance = totalVariance < 15.0; // Is lager dan 15? dan is "camera niet beschikbaar"
                                        }
                                    }

                                    // The checks run in this order and only the first match is
                                    // reported. An all-black frame also meets the near-black test,
                                    // but it is labelled by the first branch.
                                    if (nonZeroPixels == 0)
                                    {
                                        labelError += $"Camera {i + 1} infrarood? - ";
                                    }
                                    else if (isLowColorVariance)
                                    {
                                        labelError += $"Camera {i + 1} lage variatie in kleur? - ";
                                    }
                                    else if (isInfraredCamera)
                                    {
                                        labelError += $"Camera {i + 1} zwart-grijstint? - ";
                                    }
                                    else
                                    {
                                        // Only frames that pass all three checks count in
                                        // camerasEnabled, which later decides between the green
                                        // and the red status.
                                        label += $"Camera {i + 1} beschikbaar - ";
                                        camerasEnabled++;
                                    }

                                    // Update de tekst in de RichTextBox
                                    try
                                    {
                                        // The document is searched for a Run tagged
                                        // "styledRunWarning" plus the zero-based index i. A camera
                                        // with no such run changes only the status bar text.
                                        foreach (var blok in CamerasRichTextBox.Document.Blocks)
                                        {
                                            if (blok is Paragraph paragraaf)
                                            {
                                                foreach (var inline in paragraaf.Inlines)
                                                {
                                                    if (inline is Run run)
                                                    {
                                                        if (run.Tag?.ToString() == $"styledRunWarning{i}")
                                                        {
                                                            // Geef het run-type een andere kleur - Localiseer het segment in de tekst
                                                            int startIndex = 0; // naar het begin van de tekst
                                                            // Starting at offset 0 and spanning the whole run
                                                            // text means the entire run is replaced, not just
                                                            // part of it.
                                                            int length = run.Text.Length; // naar de lengte van het te kleuren deel

                                                            // Controleer of startIndex en length geldig zijn
                                                            var range = new TextRange(run.ContentStart, run.ContentEnd);
                                                            if (range.Text.Length >= startIndex + length)
                                                            {
                                                                // Bepaal de posities van het segment
                                                                TextPointer startPointer = range.Start.GetPositionAtOffset(startIndex, LogicalDirection.Forward);
                                                                TextPointer endPointer = range.Start.GetPositionAtOffset(startIndex + length, LogicalDirection.Backward);

                                                                // Pas de kleur toe op het segment
                                                                var segmentRange = new TextRange(startPointer, endPointer);

                                                                // Any of the three warning conditions turns the run
                                                                // red with the "not available" text. Only a frame
                                                                // that passes every check gets the black "available"
                                                                // text.
                                                                if (isInfraredCamera || nonZeroPixels == 0 || isLowColorVariance)
                                                                {
                                                                    run.Foreground = Brushes.Red;
                                                                    segmentRange.Text = $"Camera {i + 1} niet beschikbaar";
                                                                }
                                                                else
                                                                {
                                                                    run.Foreground = Brushes.Black;
                                                                    segmentRange.Text = $"Camera {i + 1} beschikbaar";
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                    }

                                    // Toon het beeld
                                    using (var image = new Image<Bgr, byte>(frame))
                                    {
                                        // The snackbar is built on the UI thread, as WPF elements
                                        // must be. Its only purpose here is to hold the preview
                                        // image taken from this frame.
                                        await Dispatcher.InvokeAsync(() =>
                                        {
                                            // The snackbar field is replaced for each camera that
                                            // delivers a frame, so after the loop it holds the
                                            // preview of the last such camera. IsActive is false,
                                            // so the snackbar is created without being shown.
                                            BrightnessSnackImage = new Snackbar
                                            {
                                                Name = "BrightnessSnackImage",
                                                IsActive = false,
                                                Content = new SnackbarBrightness
                                                {
                                                    Image =
                                                    {
                                                        Source = ConvertToBitmapImage(image),
                                                    }
                                                },
                                            };

                                            BrightnessSnackImage.Style = null;
                                        }, System.Windows.Threading.DispatcherPriority.Normal, token);
                                        continue;
                                    }
                                }
                                else
                                {
                                    // An empty frame adds no entry to label or labelError; it is
                                    // only logged, with the log text depending on whether a resize
                                    // is in progress.
                                    if (_isResizing)
                                    {
                                        SafeLog("RefreshTestPicture _isResizing frame.IsEmpty 2");
                                    }
                                    else
                                    {
                                        SafeLog("RefreshTestPicture: frame.IsEmpty 2");
                                    }
                                }
                            }
                            else
                            {
                                SafeLog("RefreshTestPicture: frame.IsEmpty 3");
                                // A capture that is missing or not opened is added to label, not
                                // labelError, and does not raise camerasEnabled. It therefore
                                // makes label non-empty while still allowing the red status.
                                label += $"Camera {i + 1} beschikbaar niet gevonden - ";
                            }
                        }
                    }
                }

                // The status is reset to normal first, and the branches below may then set it to
                // red or green.
                StatusBarAccessLabel.Foreground = Brushes.Black;
                SetCameraStatus("normal", FontWeights.Regular, Colors.Black);

                if (!string.IsNullOrEmpty(labelError))
                {
                    // Every entry, the "not found" ones included, ends in " - "; this cuts "- "
                    // off the last one. The same applies to label below.
                    labelError = labelError.Substring(0, labelError.Length - 2);
                    StatusBarCameraLabelError.Content = labelError;
                    StatusbarCameraStatusImageError.Visibility = System.Windows.Visibility.Visible;
                    StatusBarCameraLabelError.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    StatusbarCameraStatusImageError.Visibility = System.Windows.Visibility.Collapsed;
                    StatusBarCameraLabelError.Visibility = System.Windows.Visibility.Collapsed;
                }

                // The guard keeps Substring from receiving a negative length. In practice any
                // non-empty label already ends in " - ".
                if (label.Length >= 2)
                {
                    label = label.Substring(0, label.Length - 2);
                }
                // Label is empty when no camera was opened-and-usable or unopened, for example
                // when every camera ended up in labelError or was skipped during a resize. The
                // status then stays normal even if error text is shown.
                StatusBarCameraLabel.Content = string.IsNullOrEmpty(label) ? "Er is geen camera gevonden" : label;

                if (string.IsNullOrEmpty(label))
                {
                    SetCameraStatus("normal", FontWeights.Regular, Colors.Black);
                }
                else
                {
                    // For example, with camera 1 usable and camera 2 not opened, label is "Camera
                    // 1 beschikbaar - Camera 2 beschikbaar niet gevonden" and camerasEnabled is 1,
                    // so the status is green. With only camera 2 in that label, it is red.
                    if (camerasEnabled == 0)
                    {
                        SetCameraStatus("red", FontWeights.Regular, Colors.Red);
                    }
                    else
                    {
                        SetCameraStatus("green", FontWeights.Regular, Colors.DarkGreen);
                    }
                }

                await Task.Delay(1, token);
            }
            catch (Exception ex)
            {
                // Cancellation from Task.Delay or the dispatcher call lands here too, so a
                // cancelled pass is logged and replaces the camera label with the "no image" text.
                if (_isResizing)
                {
                    SafeLog("RefreshTestPicture _isResizing: " + ex.Message);
                }
                else
                {
                    SafeLog("RefreshTestPicture: " + ex.Message);
                }
                StatusBarCameraLabel.Content = "Er is geen beeld van de camera beschikbaar";
            }

            return string.Empty;
        }

        /// <summary>
        /// Draws an arc that starts at the top of the ring and runs clockwise for Value degrees,
        /// replacing the geometry of ProgressArc each time it is called.
        /// </summary>
        private void FillCircle(double Value)
        {
            try
            {
                // The centre sits 68.5 from the top-left, which places the ring of radius 63.5
                // inside the path's area.
                Point center = new Point(68.5, 68.5);
                double maxValue = 360;
                double radius = (130 / 2) - 1.5; // 130 -  (PenWidth of 3 / 2) // 65 - 1.5

                // Clamping just below 360 keeps the end point apart from the start point. WPF
                // draws nothing for an ArcSegment whose end equals its start, so a full sweep
                // ends with an almost closed ring.
                if (Value > 359)
                {
                    Value = 359.99;
                }

                // Because maxValue is 360, angle equals Value, so the input is a plain number of
                // degrees.
                double angle = Value / maxValue * 360;
                // WPF's y axis points down, so -90 degrees is the top of the circle, and
                // increasing angles run clockwise, matching the sweep direction below.
                double startAngle = -90; // bovenkant van de cirkel
                double endAngle = startAngle + angle; // De rest van berekenen op basis van de percentage

                // Converteer naar radialen en bereken de begin- en eindpunten
                var startPoint = new Point(
                    center.X + (radius * Math.Cos(startAngle * Math.PI / 180)),
                    center.Y + (radius * Math.Sin(startAngle * Math.PI / 180))
                );

                // For example, Value 90 gives endAngle 0 and an end point of (132, 68.5), a
                // quarter ring to the right. Value 270 ends at (5, 68.5), and since its angle
                // exceeds 180, IsLargeArc picks the long way round.
                var endPoint = new Point(
                    center.X + (radius * Math.Cos(endAngle * Math.PI / 180)),
                    center.Y + (radius * Math.Sin(endAngle * Math.PI / 180))
                );

                // Maak een PathGeometry met een ArcSegment
                var arcSegment = new ArcSegment
                {
                    Point = endPoint,
                    Size = new Size(radius, radius),
                    IsLargeArc = angle > 180, // Grote boog als de hoek groter is dan 180 graden
                    SweepDirection = SweepDirection.Clockwise
                };

                var pathFigure = new PathFigure
                {
                    StartPoint = startPoint
                };
                pathFigure.Segments.Add(arcSegment);

                var pathGeometry = new PathGeometry();
                pathGeometry.Figures.Add(pathFigure);

                // The figure is left open and unfilled, so only the stroke of the arc is visible.
                ProgressArc.Data = pathGeometry;
            }
            catch (Exception ex)
            {
                _ = Task.Delay(1);
            }
        }

        /// <summary>
        /// Duration is in milliseconds. A zero duration only waits five seconds without showing the
        /// ring; any other value shows the ring, fills it over roughly Duration milliseconds,
        /// pauses one second and then hides it.
        /// </summary>
        private async Task ShowWaitingCircle(int Duration)
        {
            try
            {
                if (Duration == 0) // Het gaat er om dat het QR-Code beeld nauwlettend wordt gevolgd, omdat steeds deze QR-Code wordt gedetecteerd
                {
                    await Task.Delay(5000);
                }
                else
                {
                    // This loop makes a single pass. Its break statements leave it early, and the
                    // one-second pause below still follows.
                    for (int attempt = 1; attempt <= 1; attempt++)
                    {
                        // Toon de WaitingCircle visueel opnieuw
                        ProgressDescriptionText.Visibility = System.Windows.Visibility.Visible;
                        ProgressDescriptionText.Text = LanguageResourcesBase.InformationWillBeRemovedWithin_ShortHand;

                        ProgressEllipse.Visibility = System.Windows.Visibility.Visible;
                        ProgressArc.Visibility = System.Windows.Visibility.Visible;
                        ProgressPercentageText.Visibility = System.Windows.Visibility.Visible;

                        // Pumping pending UI work here lets the ring and its texts appear before
                        // timing starts.
                        DoEvents();
                        StatusText.UpdateLayout();

                        // 2.7777… is 1000 / 360, so this works out to Duration / 360 milliseconds
                        // per degree. For a Duration of 10000 that is about 27.78 ms per degree.
                        double dblDelay_Default = (double)Duration / 1000 * 2.7777777777777778;
                        double dblDelay = 0;

                        // Telt hoe vaak overgeslagen of gewacht wordt
                        int counter1 = 0; // delay < 0
                        int counter2 = 0; // delay > Duration
                        int counter3 = 0; // delay > 0
                        int counter4 = 0; // delay = 0

                        // Holds the largest lag seen in any step, in milliseconds, for the
                        // test-mode status line.
                        int maxLagMilliseconds = 0;

                        // The degree counter and step size are fields shared with other code, so
                        // they are reset here before each countdown.
                        _circleWaitingDegrees = 0;
                        _circleWaitingInterval = 1;

                        Stopwatch stopwatch = new Stopwatch();
                        stopwatch.Start();

                        int delay;
                        // Runs one step past 360, because the check is <= and the increment comes
                        // after it. FillCircle clamps any value above 359 to just below 360, so
                        // the overshoot still draws a full circle.
                        while (_circleWaitingDegrees <= 360)
                        {
                            if (_isResizing)
                            {
                                break;
                            }
                            if (_isClosing)
                            {
                                break;
                            }

                            _circleWaitingDegrees += _circleWaitingInterval;

                            // Shows whole seconds left. Duration / 1000 is integer division, so a
                            // Duration of 10000 gives 11 - degrees / 36, truncated: 10 at degree
                            // 1, 9 from degree 37, 1 at 360, and 0 on the final 361st step.
                            ProgressPercentageText.Text = ((int)((double)Duration / 1000 + 1 - ((double)_circleWaitingDegrees / 360 * (Duration / 1000)))).ToString();
                            FillCircle(_circleWaitingDegrees);

                            // With the step size of 1 this is simply the elapsed time in
                            // milliseconds.
                            dblDelay = ((double)stopwatch.ElapsedMilliseconds / _circleWaitingInterval);
                            // The target time for the current degree minus the elapsed time. With
                            // Duration 10000 at degree 90, the target is 2500 ms; an elapsed time
                            // of 2480 gives a wait of 20 ms, while 2510 gives a lag of 10 ms.
                            delay = (int)((dblDelay_Default * _circleWaitingDegrees) - dblDelay);

                            // When the loop falls behind, only the largest lag in milliseconds is
                            // kept, in maxLagMilliseconds, for the test-mode status line. No wait is
                            // done, so the next step follows at once.
                            if (delay < 0)
                            {
                                delay = -delay;
                                if (maxLagMilliseconds < delay)
                                {
                                    maxLagMilliseconds = delay;
                                }
                                counter1++;
                            }
                            else
                                if (delay > 0)
                            {
                                // A positive wait after the whole Duration has already passed can
                                // happen on the last steps, because the final target at degree 361
                                // lies slightly beyond Duration, about 10028 ms for 10000.
                                if (stopwatch.ElapsedMilliseconds > Duration)
                                {
                                    counter2++;
                                }
                                else
                                {
                                    counter3++;
                                }

                                // The wait is the only yield inside the loop, and it realigns the
                                // next step with its target time.
                                await Task.Delay(delay);
                            }
                            else
                            {
                                counter4++;
                            }
                        }
                        stopwatch.Stop();

                        // After a resize or a close request, the status line is left alone and the
                        // method later skips hiding the ring.
                        if (_isResizing)
                        {
                            break;
                        }
                        else
                        if (_isClosing)
                        {
                            break;
                        }
                        else
                        {
                            // Production mode reports only the elapsed time. Test mode adds the
                            // largest lag and the four step counters.
                            if (_isProduction)
                            {
                                StatusBarCameraLabel.Content = string.Format(LanguageResourcesBase.ElapseTime, stopwatch.ElapsedMilliseconds / 1000.0);
                            }
                            else
                            {
                                StatusBarCameraLabel.Content = "Test modus: " + maxLagMilliseconds.ToString() + " [delay < 0 : " + counter1.ToString() + "] - [delay > " + (Duration / 1000).ToString() + " sec. : " + counter2.ToString() + "] - [delay ok : " + counter3.ToString() + "] - [delay = 0 : " + counter4.ToString() + "] - " +
                                    string.Format(LanguageResourcesBase.ElapseTime, stopwatch.ElapsedMilliseconds / 1000.0);
                            }

                            StatusBarCameraLabel.UpdateLayout();
                            DoEvents();
                        }
                    }

                    // The one-second pause keeps the finished ring and its status line visible
                    // before they are hidden.
                    await Task.Delay(1000);
                }
            }
            catch (Exception ex)
            {
                SafeLog("ShowWaitingCircle: " + ex.Message);
                ProgressPercentageText.Text = OptionsDurationCombobox.SelectedIndex.ToString();
            }

            // During a resize or close the ring elements keep whatever visibility they had.
            // Otherwise every progress element and the scanned QR image are hidden and the status
            // text is cleared.
            if (_isResizing)
            {
            }
            else
            if (_isClosing)
            {
            }
            else
            {
                // Verberg de WaitingCircle visueel
                ProgressEllipse.Visibility = System.Windows.Visibility.Hidden;
                ProgressArc.Visibility = System.Windows.Visibility.Hidden;
                ProgressPercentageText.Visibility = System.Windows.Visibility.Hidden;
                ProgressDescriptionText.Visibility = System.Windows.Visibility.Hidden;
                StatusText.Text = "";
                QRCodeScannedImage.Source = null;
                QRCodeScannedImage.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Groups the three child view models. It raises no change notifications itself, so a
        /// binding does not notice when one of these properties is replaced after the binding has
        /// read it.
        /// </summary>
        public class MainViewModel
        {
            public QRCodeReaderViewModel QRCodeReader { get; set; }
            public ImageViewModel ImageView { get; set; }
            public IsMaximizedViewModel IsMaximized { get; set; }
        }

        // Basis ViewModel met PropertyChanged-ondersteuning
        public class ViewModelBase : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string propertyName)
            {
                // The null-conditional call skips raising when nothing is subscribed.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        // ViewModel voor afbeelding 
        public class ImageViewModel : ViewModelBase
        {
            private double _imageWidth;
            private double _imageHeight;

            /// <summary>
            /// Only in a designer do width and height start at 300 by 200. At runtime both stay 0
            /// until they are assigned.
            /// </summary>
            public ImageViewModel()
            {
                if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
                {
                    // Ontwerptijdafhankelijkheidsobject, gebruik standaardwaarden
                    ImageWidth = 300;
                    ImageHeight = 200;
                }
            }

            public double ImageWidth
            {
                get { return _imageWidth; }
                set
                {
                    // The event is raised only when the value actually changes. Assigning NaN
                    // raises it every time, because NaN never equals itself.
                    if (_imageWidth != value)
                    {
                        _imageWidth = value;
                        OnPropertyChanged(nameof(ImageWidth));
                    }
                }
            }

            public double ImageHeight
            {
                get { return _imageHeight; }
                set
                {
                    if (_imageHeight != value)
                    {
                        _imageHeight = value;
                        OnPropertyChanged(nameof(ImageHeight));
                    }
                }
            }

        }
        // ViewModel voor IsMaximized rondom grote afbeelding
        public class IsMaximizedViewModel : ViewModelBase
        {
            /// <summary>
            /// Holds a Dutch sentence describing the window state, not a flag, so bindings can show
            /// it directly.
            /// </summary>
            private string _isMaximized;
            public string IsMaximized
            {
                get => _isMaximized;
                set
                {
                    if (_isMaximized != value)
                    {
                        _isMaximized = value;
                        OnPropertyChanged(nameof(IsMaximized));
                    }
                }
            }

            private Brush _textColor = Brushes.Black;
            private FontWeight _fontWeight = FontWeights.Normal;
            /// <summary>
            /// The field initializers run before this constructor, so a window that starts
            /// maximized keeps its default black, normal-weight text and raises no change for those
            /// two properties.
            /// </summary>
            public IsMaximizedViewModel(WindowState initialState)
            {
                UpdateMaximizedStatus(initialState == WindowState.Maximized);
            }

            /// <summary>
            /// Maximized gives black normal text, and any other state gives red bold "NIET" text.
            /// Each property setter raises a change only if its value differs.
            /// </summary>
            public void UpdateMaximizedStatus(bool isMaximized)
            {
                IsMaximized = isMaximized ? "Het venster is nu gemaximaliseerd" : "Het venster is nu NIET gemaximaliseerd";
                TextColor = isMaximized ? Brushes.Black : Brushes.Red;
                FontWeight = isMaximized ? FontWeights.Normal : FontWeights.Bold;
            }

            public Brush TextColor
            {
                get => _textColor;
                set
                {
                    if (_textColor != value)
                    {
                        _textColor = value;
                        OnPropertyChanged(nameof(TextColor));
                    }
                }
            }
            public FontWeight FontWeight
            {
                get => _fontWeight;
                set
                {
                    if (_fontWeight != value)
                    {
                        _fontWeight = value;
                        OnPropertyChanged(nameof(FontWeight));
                    }
                }
            }
        }
        private void AfterWindowContentRendered(object s, EventArgs e)
        {
            // Stopping the timer here cancels a redraw still pending from a size change, so the
            // first rendering is followed by a single TryRedraw.
            _resizeTimer.Stop();
            TryRedraw();
        }

        private void AfterWindowSizeChanged(object s, SizeChangedEventArgs e)
        {
            // Stopping before starting restarts the timer's interval from this event, so a burst
            // of size changes leads to one tick after the last one.
            _resizeTimer.Stop();
            _resizeTimer.Start();
        }

        /// <summary>
        /// Bij het laden de gefocuste controle bijhouden
        /// </summary>
        private void AfterWindowLoaded(object s, RoutedEventArgs e)
        {
            // The element is read once at load and may be null if nothing has keyboard focus yet.
            _lastFocusedElement = Keyboard.FocusedElement;
        }

        private void MainWindow_StateChanged(object s, EventArgs e)
        {
            // Any state other than Maximized, Minimized included, counts as not maximized and
            // switches the text to the red bold message.
            _maximizeVM.UpdateMaximizedStatus(WindowState == WindowState.Maximized);
        }
    }
}
