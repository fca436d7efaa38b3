/*
 * Runs one scan cycle of the window's check-in screen. It prepares the status area, grabs camera
 * frames through GetScreenPicture until one returns text, and reads that text as patient number,
 * birth date and a trailing part ending in a newline. It then looks the patient and the patient's
 * appointments up through PatientService and AppointmentService, marks each appointment at a valid
 * location as arrived, and shows the results. While no code is found, the same loop steps through
 * the start-up stages and then keeps the scan prompt visible. The window fields
 * _scanQRCodeCancellation, _isResizing, _isClosing, _noRecurrency and
 * LanguageResourcesBase.Invoice_Language_ID are shared with the rest of the window, and the
 * finally block resets the token source and _noRecurrency on every exit.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Linq;
using System.Windows.Documents;
using System.IO;
using System.Windows.Automation.Peers;
using ZXing;
using ZXing.Common;
using Microsoft.Win32;
using System.Windows.Media.Effects;
using System.Globalization;
using SelviNo.Data;
using static SelviNo.Data.AppointmentService;

namespace SelviNo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Scans camera frames until a QR code is read, or until cancelled, resizing or closing. It
        /// then checks the patient in and restarts the scan cycle through InitializeAsync. Every
        /// shown path returns string.Empty, so the caller gets its result from the UI, not from the
        /// return value.
        /// </summary>
        private async Task<string> ScanVideoOpQRCode()
        {
            // These three flags step the idle loop through the start-up stages "4 / 5", "5 / 5"
            // and the final "scan the code" prompt, one stage per pass without a code.
            bool FirstScan = true;
            // SecondScan guards the longest start-up stage. That stage fades the desktop out and
            // back in, swaps the placeholder for the camera picture and sizes CanvasOverlay to the
            // picture, so it takes about two seconds plus the normal pass delay.
            bool SecondScan = true;
            // ThirdScan guards the pass that first shows CanvasOverlay and the plain scan prompt.
            // Once it is false, all three flags are false, and the steady-state block at the end
            // of the no-code branch runs on every later pass without a code.
            bool ThirdScan = true;

            // This first block runs before any cancellation token exists. Its three delays add up
            // to about two seconds and always run to the end, even if a resize or cancel request
            // comes in meanwhile.
            try
            {
                // UI preparation errors are only logged here, so a failing progress bar or layout
                // call never stops the scan from starting.
                await ShowWaitingProgressBar();

                // ResultDockPanel is shown at once. DeskTopImage is cleared and collapsed a few
                // lines below, so no picture from an earlier cycle stays visible while the camera
                // starts.
                ResultDockPanel.Visibility = Visibility.Visible;
                // Stop followed by Start restarts the resize timeout from zero instead of letting
                // an earlier countdown fire early.
                resizeCompletionTimeout.Stop();
                resizeCompletionTimeout.Start();

                StatusText.Visibility = Visibility.Visible;

                StatusDockPanel.Visibility = Visibility.Visible;
                // Clearing the source drops any frame left from the previous cycle. The image is
                // shown again only in the second start-up stage, or by the steady-state block when
                // it finds the image not visible.
                DeskTopImage.Source = null;
                DeskTopImage.Visibility = Visibility.Collapsed;
                // The short delays give WPF a chance to render each status message before the next
                // change overwrites it.
                await Task.Delay(1000);
                // The UpdateLayout calls on both image controls force a layout pass before the
                // status bar text changes, so the cleared desktop and the image area are measured
                // again before the next delay.
                PatientImage.UpdateLayout();
                PlaceholderImage.UpdateLayout();
                // The status bar texts in this method are fixed Dutch strings rather than
                // LanguageResourcesBase entries, so they do not follow the patient's
                // Invoice_Language_ID the way the status and welcome texts do.
                StatusBarAccessLabel.Content = "Camera wordt gestart, wacht even...";
                StatusText.UpdateLayout();
                PatientImage.UpdateLayout();
                PlaceholderImage.UpdateLayout();
                await Task.Delay(500);
                SetCameraStatus("green", FontWeights.Regular, System.Windows.Media.Colors.DarkGreen);
                StatusBarCameraLabel.Content = "Camera wordt aangezet....";
                // The " - 3 / 5" suffix is the first of the start-up stages; the loop below shows
                // stages 4 and 5.
                StatusText.Text = String.Format(LanguageResourcesBase.ScanStarted, " - 3 / 5");
                StatusText.UpdateLayout();
                await Task.Delay(500);
            }
            catch (Exception ex) { SafeLog($"ScanVideoOpQRCode 0: {ex.Message}"); }

            // A second try block owns the token source, so the finally below always disposes it
            // and resets _noRecurrency, whatever way the scan ends.
            try
            {
                // Initialize cancellation token
                if (_scanQRCodeCancellation == null)
                {
                    // On the first call there is no source yet, so a new one is created without
                    // cancelling anything.
                    _scanQRCodeCancellation = new CancellationTokenSource();
                }
                else
                {
                    // Cancelling the old source first makes any scan that is still running with
                    // the previous token stop, so two scan loops never drive the UI at the same
                    // time.
                    _scanQRCodeCancellation.Cancel();
                    _scanQRCodeCancellation.Dispose();
                    // The new source replaces the field, so from here on only this call's loop can
                    // be cancelled through _scanQRCodeCancellation.
                    _scanQRCodeCancellation = new CancellationTokenSource();
                }

                // From here on every await takes this token, so a cancel throws
                // OperationCanceledException and is handled by the catch blocks as a resize.
                var token = _scanQRCodeCancellation.Token;
                // This 1 s wait already takes the token. A cancel during it throws before the loop
                // is entered and is handled by the outer OperationCanceledException catch at the
                // end of the method.
                await Task.Delay(1000, token);

                // The first frame is grabbed with GetScreenPictureEmpty, and its result is
                // overwritten by the first GetScreenPicture call in the loop.
                string strQRCodeRead = await GetScreenPictureEmpty(token);

                // strStatus collects the text shown in StatusText for the current patient. It is
                // emptied when a code is found and again for each appointment, so texts from an
                // earlier patient or appointment are never appended to.
                var strStatus = "";

                // The camera check goes through _availableCamera2CaptureID, indexed by the
                // selected combo box entry. It assumes that index is in range; an out-of-range
                // index lands in the general catch and shows "camera not available".
                if (videoCaptures[_availableCamera2CaptureID[_cameraComboboxListindex]] != null && videoCaptures[_availableCamera2CaptureID[_cameraComboboxListindex]].IsOpened)
                {
                    // The dome camera icon fills the patient picture area until a patient is
                    // found. The same icon is put back there on the idle and error paths.
                    PatientImage.Source = new BitmapImage(new Uri("/images/dome_camera_256.png", UriKind.RelativeOrAbsolute));
                    PatientImage.Visibility = Visibility.Visible;

                    // Only a Hidden placeholder is made visible here. A Collapsed placeholder
                    // falls into the default case and stays collapsed.
                    switch (PlaceholderImage.Visibility)
                    {
                        case Visibility.Hidden:
                            PlaceholderImage.Visibility = Visibility.Visible;
                            break;
                        default:
                            break;
                    }

                    // The scanned-code indicator is hidden at the start of each scan. Nothing else
                    // in this method sets it visible again.
                    QRCodeScannedImage.Visibility = Visibility.Hidden;


                    // Each pass either shows a start-up stage and waits 500 ms, or handles one
                    // decoded code and leaves with break. The condition at the bottom ends the
                    // loop on cancel, resize or close.
                    do
                    {
                        // The loop clears _isRefreshing on each pass, so a refresh request only
                        // holds until the next pass.
                        _isRefreshing = false;

                        // The status colour is reset to black at the start of every pass, because
                        // earlier passes and paths leave StatusText red, green or dark blue.
                        StatusText.Foreground = new SolidColorBrush(Colors.Black);

                        try
                        {
                            // Checking the token first turns a cancel that arrived during the
                            // previous pass into an OperationCanceledException. That exception is
                            // caught by the handler at the bottom of this try, which shows the
                            // resizing text.
                            token.ThrowIfCancellationRequested();
                            
                            // A closing window leaves the loop at once without further UI changes.
                            // The finally block still runs, disposing the token source.
                            if (_isClosing)
                                break;
                            
                            // The result text is hidden and emptied on every pass, so a previous
                            // patient's appointments are never visible while a new code is being
                            // looked for.
                            ResultRichTextBox.Visibility = Visibility.Collapsed;
                            ResultRichTextBox.Document.Blocks.Clear();

                            
                            // While the window is resizing, frames are taken with
                            // GetScreenPictureEmpty instead of being decoded, so no code is read
                            // from a half-sized picture.
                            if (_isResizing)
                            {
                                // The inner loop stops as soon as resizing ends or the token is
                                // cancelled. Execution then falls through to a normal decode
                                // attempt on the same pass.
                                while (_isResizing && !token.IsCancellationRequested)
                                {
                                    await GetScreenPictureEmpty(token);
                                }
                            }

                            // A null or empty result means no code was found in this frame; the
                            // else branch below then moves the start-up stages on.
                            strQRCodeRead = await GetScreenPicture(token);

                            // Any non-empty text counts as a found code. Its layout is only
                            // checked after the screen has switched away from the camera picture,
                            // so even an invalid code first clears the scan screen.
                            if (!string.IsNullOrEmpty(strQRCodeRead))
                            {
                                // A code read just as the scan was cancelled is dropped. Because
                                // cancel is set, the loop condition then ends the loop.
                                if (token.IsCancellationRequested)
                                {
                                    await GetScreenPictureEmpty(token);
                                    continue;
                                }

                                // strStatus starts empty for each found code, so status text from
                                // the previous patient can never be added to.
                                strStatus = string.Empty;

                                // A new error label is made for each code. The cleanup below only
                                // removes labels whose content is blank, so content must be
                                // cleared before removal.
                                Label StatusErrorLabel = new Label();

                                ResultRichTextBox.Document.Blocks.Clear();
                                // This empties SettingsRichTextBox, not ResultRichTextBox.
                                TextRange textRange = new TextRange(SettingsRichTextBox.Document.ContentStart, SettingsRichTextBox.Document.ContentEnd);
                                textRange.Text = string.Empty;
                                // A fresh FlowDocument replaces the cleared one, so the
                                // appointment paragraphs for this patient start from an empty
                                // document.
                                ResultRichTextBox.Document = new FlowDocument();
                                ResultRichTextBox.Visibility = Visibility.Collapsed;


                                // Opacity is set to 1 before the fade-out begins, so the desktop
                                // is fully visible when the storyboard starts, even if an earlier
                                // fade left it at 0.
                                GridDesktop.Opacity = 1;
                                // FadeOutDesktop is looked up as a window resource. FindResource
                                // throws when the key is missing, and that error would be caught
                                // and logged by the loop's general catch.
                                var fadeOutDesktop = (Storyboard)base.FindResource("FadeOutDesktop");
                                // The Completed handler on the shared storyboard resource removes
                                // itself, so handlers do not pile up over repeated scans. It sets
                                // the desktop hidden and transparent.
                                EventHandler fadedOut = null;
                                fadedOut = (s, e) => { fadeOutDesktop.Completed -= fadedOut; GridDesktop.Visibility = Visibility.Hidden; GridDesktop.Opacity = 0; };
                                fadeOutDesktop.Completed += fadedOut;
                                fadeOutDesktop.Begin();
                                // The wait takes the token, so a cancel during the fade throws
                                // here and skips all patient handling for this code.
                                await Task.Delay(1000, token);

                                // Collapsed is set straight after the 1 s wait, without waiting
                                // for the Completed handler, which only sets Hidden.
                                GridDesktop.Visibility = Visibility.Collapsed;
                                // With the camera picture, placeholder and overlay collapsed, the
                                // area is free for the patient picture and the appointment text.
                                DeskTopImage.Visibility = Visibility.Collapsed;
                                PlaceholderImage.Visibility = Visibility.Collapsed;
                                CanvasOverlay.Visibility = Visibility.Collapsed;

                                // The label starts with empty content. The error branches below
                                // fill it and insert it into StatusDockPanel, while the
                                // found-patient path only inserts it for a wrong location.
                                StatusErrorLabel.Content = "";
                                // The start-up progress display is hidden as soon as a code is in
                                // hand, before the status bar texts change.
                                HideWaitingProgressBar();
                                StatusBarCameraLabel.Content = "Camera is gestopt";
                                StatusBarAccessLabel.Content = "De QR-code wordt gezocht... gevonden";
                                StatusText.Text = "";
                                // This second cancelable 1 s wait lets the stopped-camera and
                                // code-found status bar texts show before the patient lookup
                                // starts.
                                await Task.Delay(1000, token);

                                // Removes earlier error labels from the status dock panel, so they cannot be
                                // mistaken later for new messages; this must come after PlaceholderImage is hidden.
                                foreach (UIElement uielem in StatusDockPanel.Children.Cast<UIElement>().ToList())
                                {
                                    Label lbl = uielem as Label;
                                    if (lbl != null)
                                    {
                                        // Here every Label except StatusText is removed, whatever
                                        // its content. The later cleanups in this method remove
                                        // only labels whose content is blank.
                                        if (lbl.Name != "StatusText")
                                            StatusDockPanel.Children.Remove(uielem);
                                    }
                                }

                                // The patient object carries the scanned number and birth date
                                // into GetPatientAsync and is then replaced by the object that
                                // call returns.
                                SelviNo.Data.Patient patient = new SelviNo.Data.Patient();

                                // The expected code layout is "patientnumber/yyyyMMdd/rest", where
                                // the rest ends with a newline. For example,
                                // "1234/19800215/Jansen" followed by a newline gives patient 1234,
                                // born 15 Feb 1980, with "Jansen" kept for the error text.
                                int intIndex = strQRCodeRead.IndexOf('/');
                                // With no '/' the code cannot hold a patient number, so it is
                                // shown as invalid.
                                if (intIndex == -1)
                                {
                                    // The scanned text is shown in full after the fixed Dutch
                                    // prefix, so the whole read value is visible next to the
                                    // error.
                                    StatusErrorLabel.Content = $"Ongeldige code in scan:\n\n{strQRCodeRead}";
                                    // Every error label in this method gets the same look:
                                    // centred, font size 20, red text on AliceBlue, a 15 unit
                                    // margin left and right and 5 below.
                                    StatusErrorLabel.HorizontalAlignment = HorizontalAlignment.Center;
                                    StatusErrorLabel.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                                    StatusErrorLabel.FontSize = 20;
                                    StatusErrorLabel.Margin = new Thickness(15, 0, 15, 5);
                                    StatusErrorLabel.Background = new SolidColorBrush(Colors.AliceBlue);
                                    StatusErrorLabel.Foreground = new SolidColorBrush(Colors.Red);
                                    StatusErrorLabel.Visibility = Visibility.Visible;
                                    DockPanel.SetDock(StatusErrorLabel, Dock.Top);
                                    // Inserting at index 0 makes the label the first child of the
                                    // DockPanel. With Dock.Top it therefore takes the top slot
                                    // above StatusText.
                                    StatusDockPanel.Children.Insert(0, StatusErrorLabel);
                                }
                                else
                                {
                                    // This part of the QR code holds the patient number

                                    int intPatientNumber;
                                    // AsSpan(0, intIndex) parses only the text before the first
                                    // '/'. A leading '/' gives an empty span, which fails to parse
                                    // and falls into the invalid-code branch.
                                    if (Int32.TryParse(strQRCodeRead.AsSpan(0, intIndex), out intPatientNumber))
                                    {
                                        // Int32.TryParse with its default integer style accepts
                                        // surrounding white space and a leading sign, so " -5"
                                        // parses as -5. A number above 2147483647 fails and leads
                                        // to the invalid-code branch.
                                        patient.PatientID = intPatientNumber;
                                        // Substring(intIndex + 1) drops the number and its '/'.
                                        // For "1234/19800215/Jansen" plus a newline, this leaves
                                        // "19800215/Jansen" plus the newline.
                                        strQRCodeRead = strQRCodeRead.Substring(intIndex + 1);
                                        // If the remaining text has no second '/', intIndex is -1
                                        // and the code takes the invalid-code branch, as an
                                        // unparsable date does.
                                        intIndex = strQRCodeRead.IndexOf('/');

                                        // This part of the QR code holds the patient birthdate as 'yyyyMMdd'
                                        CultureInfo provider = new CultureInfo("en-us");
                                        // The exact pattern needs eight digits. "19800215" parses,
                                        // while "1980215", an impossible date such as "19800230",
                                        // or a date with spaces around it fails and leads to the
                                        // invalid-code branch below.
                                        DateTime patientBirthDate;
                                        // Attempt to explicitly parse the date
                                        if (intIndex != -1 && DateTime.TryParseExact(strQRCodeRead.AsSpan(0, intIndex), "yyyyMMdd",
                                        provider, DateTimeStyles.None, out patientBirthDate))
                                        {
                                            // A cancel after parsing drops the code before any
                                            // database call is made.
                                            if (token.IsCancellationRequested)
                                            {
                                                await GetScreenPictureEmpty(token);
                                                continue;
                                            }


                                            // In the example, only "Jansen" followed by the
                                            // newline remains after this cut.
                                            strQRCodeRead = strQRCodeRead.Substring(intIndex + 1);
                                            // The last part must end with a newline. Without one
                                            // the code is neither looked up nor shown as invalid,
                                            // and the flow falls through to the generic wrong-code
                                            // reset.
                                            intIndex = strQRCodeRead.LastIndexOf(Environment.NewLine);
                                            if (intIndex != -1)
                                            {
                                                // BirthDate is set only after the trailing newline
                                                // has been confirmed, so the lookup always gets both
                                                // the scanned number and the date.
                                                patient.BirthDate = patientBirthDate;
                                                intIndex = strQRCodeRead.LastIndexOf(Environment.NewLine);
                                                // Cutting at the last newline leaves only the
                                                // trailing name part, which is used in the "no valid
                                                // patient" message.
                                                strQRCodeRead = strQRCodeRead.Substring(0, intIndex);

                                                // GetPatientAsync returns the patient object that
                                                // the rest of the flow uses. A lookup failure is
                                                // reported in patient.Error rather than by an
                                                // exception.
                                                patient = await PatientService.GetPatientAsync(patient, _currentConnection, _currentPathDatabase, _isSQLServer);

                                                // A cancel during the lookup drops its result before
                                                // anything is shown or any appointment is marked as
                                                // arrived.
                                                if (token.IsCancellationRequested)
                                                {
                                                    await GetScreenPictureEmpty(token);
                                                    continue;
                                                }

                                                // strError is the text for the red label. It is the
                                                // lookup error as returned, unless the
                                                // no-valid-patient case below extends it.
                                                string strError;
                                                if (!string.IsNullOrEmpty(patient.Error))
                                                {
                                                    strError = patient.Error;

                                                    // Only for "no valid patient" are the scanned
                                                    // number, name part and birth date added, so the
                                                    // person at the desk can compare them with the card.
                                                    if (patient.Error == LanguageResourcesBase.Appointments_HasBeenChecked_NoValidPatient)
                                                    {
                                                        // For patient 1234, part "Jansen" and 15 Feb 1980,
                                                        // this gives the error text, a colon, a newline and
                                                        // "1234 - Jansen - 15/02/1980". The '/' in the
                                                        // format is replaced by the current culture's date
                                                        // separator.
                                                        strError = patient.Error + ":" + System.Environment.NewLine +
                                intPatientNumber.ToString() + " - " +
                                strQRCodeRead + " - " +
                                patientBirthDate.ToString("dd/MM/yyyy");
                                                    }

                                                    StatusErrorLabel.Content = strError;
                                                    StatusErrorLabel.HorizontalAlignment = HorizontalAlignment.Center;
                                                    StatusErrorLabel.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                                                    StatusErrorLabel.FontSize = 20;
                                                    StatusErrorLabel.Margin = new Thickness(15, 0, 15, 5);
                                                    StatusErrorLabel.Background = new SolidColorBrush(Colors.AliceBlue);
                                                    StatusErrorLabel.Foreground = new SolidColorBrush(Colors.Red);
                                                    StatusErrorLabel.Visibility = Visibility.Visible;
                                                    DockPanel.SetDock(StatusErrorLabel, Dock.Top);
                                                    StatusDockPanel.Children.Insert(0, StatusErrorLabel);
                                                    // The 1 ms delay yields to the dispatcher, so the
                                                    // error label is drawn before the waiting circle
                                                    // starts.
                                                    await Task.Delay(1, token);

                                                    // The waiting circle is awaited, so the error stays
                                                    // on screen for _circleWaitingMilliseconds before
                                                    // the reset. It is given no token, so a cancel does
                                                    // not shorten it.
                                                    await ShowWaitingCircle(_circleWaitingMilliseconds);

                                                    // Dutch is what every reset path sets after a
                                                    // patient. The patient's own language from the
                                                    // else branch therefore never lasts into the next
                                                    // scan.
                                                    LanguageResourcesBase.Invoice_Language_ID = LanguageResourcesBase.LANG_DUTCH;

                                                    StatusErrorLabel.Content = "";
                                                    // Only labels with blank content are removed, which
                                                    // is why StatusErrorLabel.Content is cleared first.
                                                    // Without that the error would stay on screen for
                                                    // the next patient.
                                                    GridMainRowStatus.Height = GridLength.Auto;
                                                    // The children are copied with ToList before the
                                                    // loop, so removing entries from
                                                    // StatusDockPanel.Children while walking the copy
                                                    // does not break the enumeration.
                                                    foreach (var UIEle in StatusDockPanel.Children.Cast<UIElement>().ToList())
                                                    {
                                                        Label lbl = UIEle as Label;
                                                        if (lbl != null)
                                                        {
                                                            if (string.IsNullOrWhiteSpace(lbl.Content?.ToString()))
                                                            {
                                                                if (lbl.Name != "StatusText")
                                                                    StatusDockPanel.Children.Remove(UIEle);
                                                            }
                                                        }
                                                    }

                                                    // InitializeAsync is not awaited; it starts the next
                                                    // scan cycle while this method leaves the loop and
                                                    // then runs its finally.
                                                    InitializeAsync();
                                                    // break leaves the do-while at once without testing
                                                    // its condition, so this cycle ends even when no
                                                    // cancel, resize or close is pending.
                                                    break;

                                                }
                                                else
                                                {
                                                    // In the found-patient branch, strStatus is cleared
                                                    // again before the appointment messages are built
                                                    // up.
                                                    strStatus = string.Empty;

                                                    // The patient's invoice language is set before the
                                                    // welcome text is formatted, so all resource strings
                                                    // from here on use that language.
                                                    LanguageResourcesBase.Invoice_Language_ID = patient.Invoice_Language_ID;

                                                    // This first welcome uses only the salutation. It is
                                                    // replaced below when the appointments are loaded
                                                    // and the first one names a room.
                                                    ResultWelcomeText.Text = string.Format(LanguageResourcesBase.InhoudsOpgave_Welcome, patient.Aanspreektitel);
                                                    ResultWelcomeText.UpdateLayout();
                                                    // Each 1 ms cancelable delay in this branch also
                                                    // gives a cancel a point to take effect between
                                                    // steps. A cancel there skips the remaining patient
                                                    // handling through the loop's
                                                    // OperationCanceledException handler.
                                                    await Task.Delay(1, token);

                                                    // With _usePatientPicture off, the generic portrait
                                                    // is shown and the photo path is not read at all.
                                                    if (_usePatientPicture)
                                                    {
                                                        // A null path falls back to the generic portrait,
                                                        // and an empty path picks a figure by GenderId.
                                                        if (patient.PhotoEnFacePath != null)
                                                        {
                                                            try
                                                            {
                                                                if (!string.IsNullOrEmpty(patient.PhotoEnFacePath))
                                                                {
                                                                    System.Drawing.Image patientOriginalPicture = null;

                                                                    // Only a path containing the database folder is read
                                                                    // from disk. Any other value is not loaded, and the
                                                                    // generic portrait is shown instead.
                                                                    if (!patient.PhotoEnFacePath.Contains(_currentPathDatabase))
                                                                    {
                                                                        // The resource image goes through
                                                                        // ConvertToDrawingImage and back through
                                                                        // ConvertToBitmapImage, the same route that a photo
                                                                        // read from disk takes.
                                                                        patientOriginalPicture = ConvertToDrawingImage(new BitmapImage(new Uri("pack://application:,,,/images/photo_portrait_256.png", UriKind.RelativeOrAbsolute)));
                                                                        PatientImage.Source = ConvertToBitmapImage(patientOriginalPicture); 
                                                                    }
                                                                    else
                                                                    {
                                                                        // The bytes are read into memory first, so the image
                                                                        // does not keep the photo file locked after the
                                                                        // stream is disposed.
                                                                        using (MemoryStream mStream = new MemoryStream(File.ReadAllBytes(patient.PhotoEnFacePath)))
                                                                        {
                                                                            // An image made with Image.FromStream needs its
                                                                            // stream open while it is used. Here it is converted
                                                                            // inside the using block, before the stream is
                                                                            // disposed.
                                                                            patientOriginalPicture = System.Drawing.Image.FromStream(mStream);
                                                                            PatientImage.Source = ConvertToBitmapImage(patientOriginalPicture); 
                                                                        }
                                                                    }

                                                                    // The photo is centred and made visible only after a
                                                                    // successful load. The gender figures below keep the
                                                                    // image's current alignment and visibility.
                                                                    PatientImage.HorizontalAlignment = HorizontalAlignment.Center;
                                                                    PatientImage.UpdateLayout();
                                                                    PatientImage.Visibility = Visibility.Visible;
                                                                }
                                                                else
                                                                {
                                                                    System.Drawing.Image patientUsagePicture = null;
                                                                    // GenderId 2 picks the woman figure. Every other
                                                                    // value, including unknown, gets the man figure.
                                                                    if (patient.GenderId == 2)
                                                                    {
                                                                        patientUsagePicture = ConvertToDrawingImage(new BitmapImage(new Uri("pack://application:,,,/images/business_woman_256.png", UriKind.RelativeOrAbsolute)));
                                                                    }
                                                                    else
                                                                    {
                                                                        patientUsagePicture = ConvertToDrawingImage(new BitmapImage(new Uri("pack://application:,,,/images/business_man_256.png", UriKind.RelativeOrAbsolute)));
                                                                    }
                                                                    // Both figures pass through the same conversion pair
                                                                    // as a photo before they are set as the source.
                                                                    PatientImage.Source = ConvertToBitmapImage(patientUsagePicture);
                                                                }
                                                            }
                                                            catch (Exception)
                                                            {
                                                                // Any failure while loading the photo falls back to
                                                                // the generic portrait; only a failure of that
                                                                // fallback is logged.
                                                                try
                                                                {
                                                                    PatientImage.Source = new BitmapImage(new Uri("pack://application:,,,/images/photo_portrait_256.png", UriKind.RelativeOrAbsolute));
                                                                    PatientImage.UpdateLayout();
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    SafeLog($"ScanVideoOpQRCode 1: {ex.Message}");
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // A null PhotoEnFacePath gives the generic portrait
                                                            // directly, without the conversion pair used for
                                                            // photos and figures.
                                                            PatientImage.Source = new BitmapImage(new Uri("pack://application:,,,/images/photo_portrait_256.png", UriKind.RelativeOrAbsolute));
                                                            PatientImage.UpdateLayout();
                                                        }
                                                    }
                                                    else
                                                    {
                                                        PatientImage.Source = new BitmapImage(new Uri("pack://application:,,,/images/photo_portrait_256.png", UriKind.RelativeOrAbsolute));
                                                        PatientImage.UpdateLayout();
                                                    }

                                                    // This delay before the appointment query is
                                                    // cancelable, so a cancel here skips the query
                                                    // entirely.
                                                    await Task.Delay(1, token);
                                                    // A null result means the appointment query failed,
                                                    // which the else branch reports as a connection
                                                    // error. An empty list means no appointments.
                                                    this.Appointments = await AppointmentService.GetAppointmentsAsync(_currentConnection, patient.PatientID, _currentPathDatabase, _isSQLServer); // retrieve a list of Appointment object
                                                    // The list is stored in the window's Appointments
                                                    // property, so it stays available on the window
                                                    // after this method returns.
                                                    if (this.Appointments != null)
                                                    {
                                                        // A cancel during the appointment query drops the
                                                        // result before anything is shown or marked as
                                                        // arrived.
                                                        if (token.IsCancellationRequested)
                                                        {
                                                            await GetScreenPictureEmpty(token);
                                                            continue;
                                                        }

                                                        // bLocationIsWrong is set both by a wrong location
                                                        // and by a failed save. Its only effect is the
                                                        // longer waiting circle at the end.
                                                        bool bLocationIsWrong = false;
                                                        // With no appointments today only a red status is
                                                        // shown; nothing is marked as arrived.
                                                        if (Appointments.Count == 0)
                                                        {
                                                            // With no appointments, the salutation welcome from
                                                            // above stays, and no appointment text is added, so
                                                            // ResultRichTextBox stays collapsed. The red text is
                                                            // later replaced by the scan-started text.
                                                            PatientImage.Visibility = Visibility.Visible;
                                                            strStatus = LanguageResourcesBase.Appointments_NoAppointment;
                                                            StatusText.Text = strStatus;
                                                            StatusText.Foreground = new SolidColorBrush(Colors.Red);
                                                        }
                                                        else
                                                        {
                                                            // The first appointment's English room name picks
                                                            // the welcome. With no room name, the plain welcome
                                                            // is used; otherwise the welcome names the room.
                                                            if (string.IsNullOrEmpty(Appointments[0].Room_Description_English))
                                                            {
                                                                ResultWelcomeText.Text = string.Format(LanguageResourcesBase.InhoudsOpgave_Welcome, patient.Aanspreektitel);
                                                            }
                                                            else if (Appointments[0].Room_Description_English.Trim() == string.Empty)
                                                            {
                                                                ResultWelcomeText.Text = string.Format(LanguageResourcesBase.InhoudsOpgave_Welcome, patient.Aanspreektitel);
                                                            }
                                                            else
                                                            {
                                                                // Reaching this branch means the first room name is
                                                                // not blank, so the conditional argument always
                                                                // passes Room_Description_English as the second
                                                                // format value.
                                                                ResultWelcomeText.Text = string.Format(LanguageResourcesBase.Welcome,
                                                                    patient.Aanspreektitel,
                                                                (Appointments.Count > 0 && Appointments[0] != null && !string.IsNullOrEmpty(Appointments[0].Room_Description_English)) ? Appointments[0].Room_Description_English : string.Empty);
                                                            }

                                                            ResultWelcomeText.UpdateLayout();

                                                            await Task.Delay(1, token);

                                                            // The header paragraph holds only the singular or
                                                            // plural title. Each appointment then gets its own
                                                            // paragraphs below it.
                                                            string strHeader = "";
                                                            // The header is plural for two or more appointments
                                                            // and singular for exactly one.
                                                            if (Appointments.Count > 1)
                                                            {
                                                                strHeader += LanguageResourcesBase.Appointments_Plural;
                                                            }
                                                            else
                                                            {
                                                                strHeader += LanguageResourcesBase.Appointments_Single;

                                                            }
                                                            // The trailing newline inside the run adds a line
                                                            // break between the title and the first appointment
                                                            // paragraph.
                                                            strHeader += "\n";

                                                            Paragraph paragraph = new Paragraph();
                                                            Run runAppointmentHeader = new Run(strHeader);
                                                            runAppointmentHeader.FontSize = 20;
                                                            runAppointmentHeader.Foreground = new SolidColorBrush(Colors.DarkBlue);
                                                            paragraph.Inlines.Add(runAppointmentHeader);

                                                            // Set the font size of the selected text
                                                            new TextRange(ResultRichTextBox.Selection.Start, ResultRichTextBox.Selection.End)
                                                            .ApplyPropertyValue(TextElement.FontSizeProperty, 20.0);

                                                            // The header paragraph is added before the loop, so
                                                            // it is always the first block of the document.
                                                            ResultRichTextBox.Document.Blocks.Add(paragraph);

                                                            // strStatus is still empty here, so this clears
                                                            // StatusText and turns it green for the check-in
                                                            // messages that follow.
                                                            StatusText.Text = strStatus;
                                                            StatusText.Foreground = new SolidColorBrush(Colors.Green);

                                                            // The count and the running 1-based number drive the
                                                            // "n - " prefix and the "n of m" status texts below.
                                                            int Appointments_Counts = Appointments.Count;
                                                            // Appointment_Current starts at 0 and is raised
                                                            // before use, so the first appointment is numbered
                                                            // 1.
                                                            int Appointment_Current = 0;

                                                            if (token.IsCancellationRequested)
                                                            {
                                                                await GetScreenPictureEmpty(token);
                                                                continue;
                                                            }

                                                            foreach (var appointment in Appointments)
                                                            {
                                                                // A cancel inside the foreach only skips to the next
                                                                // appointment; the check after the foreach then
                                                                // leaves the loop pass.
                                                                if (token.IsCancellationRequested)
                                                                {
                                                                    ResultRichTextBox.Document.Blocks.Clear();
                                                                    ResultRichTextBox.Document = new FlowDocument();
                                                                    ResultRichTextBox.Visibility = Visibility.Collapsed;
                                                                    await GetScreenPictureEmpty(token);
                                                                    await GetScreenPictureEmpty(token);
                                                                    continue;
                                                                }

                                                                // strStatus is reset for each appointment, so each
                                                                // appointment's messages replace the previous ones
                                                                // in StatusText instead of adding to them.
                                                                strStatus = string.Empty;
                                                                Appointment_Current = Appointment_Current + 1;

                                                                paragraph = new Paragraph();
                                                                strHeader = string.Empty;

                                                                // The "1 - ", "2 - " numbering is only added when
                                                                // there is more than one appointment.
                                                                if (Appointments_Counts > 1)
                                                                {
                                                                    // With three appointments, the second header starts
                                                                    // with "2 - ". With a single appointment, no number
                                                                    // is shown.
                                                                    strHeader = strHeader + Appointment_Current.ToString() + " - ";
                                                                }

                                                                // The date and time are arguments 0 and 1 of the
                                                                // Appointments_At resource. A newline and the
                                                                // location line then follow in the same run.
                                                                strHeader += string.Format(LanguageResourcesBase.Appointments_At, appointment.BehandelDatum, appointment.BehandelTijd);

                                                                strHeader += "\n";

                                                                // The shown location uses Room_Description. The
                                                                // location check below uses
                                                                // Room_Description_English, and the warning text
                                                                // uses Room_Description_Dutch.
                                                                strHeader += string.Format(LanguageResourcesBase.Appointments_Location, appointment.Room_Description);

                                                                Run runHeader = new Run(strHeader);
                                                                runHeader.FontSize = 20;
                                                                runHeader.Foreground = new SolidColorBrush(Colors.DarkBlue);
                                                                paragraph.Inlines.Add(runHeader);
                                                                // The date and location paragraph is added at once.
                                                                // The operator paragraph is built next and added
                                                                // after the photo step.
                                                                ResultRichTextBox.Document.Blocks.Add(paragraph);

                                                                paragraph = new Paragraph();
                                                                Run runSpace1 = new Run(" ");
                                                                // The one-space and four-space runs frame the
                                                                // operator photo, so they are only added to the
                                                                // paragraph when a photo is shown.
                                                                Run runSpace2 = new Run("    ");
                                                                // The operator text is built before the photo step,
                                                                // so a photo that fails to load still leaves the
                                                                // practitioner's name line.
                                                                string operatorText = string.Format(LanguageResourcesBase.Appointments_Operator, appointment.Behandelaar) + "\n";

                                                                // A null path or _useOperatorPicture off skips the
                                                                // photo. An empty path passes this check but adds
                                                                // nothing to the paragraph.
                                                                if (_useOperatorPicture && appointment.OperatorPhotoEnfacePathAsString != null)
                                                                {
                                                                    try
                                                                    {
                                                                        if (!string.IsNullOrEmpty(appointment.OperatorPhotoEnfacePathAsString))
                                                                        {
                                                                            // A new Image control is made for each appointment,
                                                                            // because a WPF element can only have one parent and
                                                                            // so cannot sit in two InlineUIContainers.
                                                                            Image operatorUsagePicture = new Image();
                                                                            System.Drawing.Image operatorOriginalPicture = null;

                                                                            // A path outside the database folder is treated as a
                                                                            // packed application resource and prefixed with the
                                                                            // pack URI root. A path inside the folder is read
                                                                            // from disk.
                                                                            if (!appointment.OperatorPhotoEnfacePathAsString.Contains(_currentPathDatabase))
                                                                            {
                                                                                operatorOriginalPicture = ConvertToDrawingImage(new BitmapImage(new Uri("pack://application:,,," + appointment.OperatorPhotoEnfacePathAsString, UriKind.RelativeOrAbsolute)));
                                                                                operatorUsagePicture.Source = ConvertToBitmapImage(operatorOriginalPicture);
                                                                            }
                                                                            else
                                                                            {
                                                                                // Reading all bytes first means the file is already
                                                                                // closed when FromStream runs.
                                                                                using (MemoryStream mStream = new MemoryStream(File.ReadAllBytes(appointment.OperatorPhotoEnfacePathAsString)))
                                                                                {
                                                                                    operatorOriginalPicture = System.Drawing.Image.FromStream(mStream);
                                                                                    operatorUsagePicture.Source = ConvertToBitmapImage(operatorOriginalPicture);
                                                                                }
                                                                            }
                                                                            operatorUsagePicture.HorizontalAlignment = HorizontalAlignment.Center;
                                                                            operatorUsagePicture.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                                                                            operatorUsagePicture.Effect = new DropShadowEffect
                                                                            {
                                                                                Color = System.Windows.Media.Colors.Black,
                                                                                BlurRadius = 20,
                                                                                ShadowDepth = 5,
                                                                                Opacity = 0.5
                                                                            };
                                                                            operatorUsagePicture.Stretch = Stretch.Uniform;
                                                                            operatorUsagePicture.Width = 50;
                                                                            // With Uniform stretch, a NaN height lets the 50 px
                                                                            // width set the height from the photo's own aspect
                                                                            // ratio.
                                                                            operatorUsagePicture.Height = Double.NaN; // keep 1:1 ratio
                                                                            // HorizontalAlignment is assigned twice; this later
                                                                            // Left value replaces the earlier Center.
                                                                            operatorUsagePicture.HorizontalAlignment = HorizontalAlignment.Left;

                                                                            // Add the image to a new paragraph
                                                                            InlineUIContainer inlineContainer = new InlineUIContainer(operatorUsagePicture) { BaselineAlignment = BaselineAlignment.Center };

                                                                            // The paragraph then reads: a space, the photo, four
                                                                            // spaces, and the operator run added further below.
                                                                            paragraph.Inlines.Add(runSpace1);
                                                                            paragraph.Inlines.Add(inlineContainer);
                                                                            paragraph.Inlines.Add(runSpace2);
                                                                        }
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        // A photo that fails to load is only logged; the
                                                                        // appointment is still listed with the
                                                                        // practitioner's name.
                                                                        SafeLog($"ScanVideoOpQRCode 2: {ex.Message}");
                                                                    }
                                                                }

                                                                // A cancel after the photo step discards all
                                                                // appointment text shown so far and skips this
                                                                // appointment's check-in.
                                                                if (token.IsCancellationRequested)
                                                                {
                                                                    ResultRichTextBox.Document.Blocks.Clear();
                                                                    ResultRichTextBox.Document = new FlowDocument();
                                                                    ResultRichTextBox.Visibility = Visibility.Collapsed;
                                                                    await GetScreenPictureEmpty(token);
                                                                    continue;
                                                                }
                                                                
                                                                Run runOperator = new Run(operatorText);
                                                                runOperator.FontSize = 20;
                                                                runOperator.Foreground = new SolidColorBrush(Colors.DarkBlue);
                                                                paragraph.Inlines.Add(runOperator);
                                                                // The operator paragraph is added here, so its
                                                                // Parent is set and the later Parent checks do not
                                                                // add it a second time.
                                                                ResultRichTextBox.Document.Blocks.Add(paragraph);
                                                               
                                                                ResultRichTextBox.Visibility = Visibility.Visible;
                                                                // ScrollToEnd keeps the newest appointment in view
                                                                // while the list grows.
                                                                ResultRichTextBox.ScrollToEnd();

                                                                await Task.Delay(1, token);

                                                                // With no configured practices, every location
                                                                // counts as valid. Otherwise the English room name
                                                                // must appear as a substring of _practicesAvailable,
                                                                // or the appointment is flagged and not marked as
                                                                // arrived.
                                                                if (!_practicesAvailable.Contains(appointment.Room_Description_English) && _practicesAvailable != string.Empty)
                                                                {
                                                                    // strStatus is reset for each appointment, so this
                                                                    // check is always true. Duplicate warnings for the
                                                                    // same room can only be avoided through the label
                                                                    // text.
                                                                    if (!strStatus.Contains(string.Format(LanguageResourcesBase.Appointments_InValidLocation, appointment.Room_Description_Dutch)))
                                                                    {
                                                                        // if statuserrorlabel has been used previously, apply double linefeed 
                                                                        if (!string.IsNullOrEmpty(StatusErrorLabel.Content as string))
                                                                        {
                                                                            // Two wrong rooms give the first warning, a blank
                                                                            // line, then the second warning, all in the same
                                                                            // label.
                                                                            StatusErrorLabel.Content = StatusErrorLabel.Content?.ToString() + "\n\n";
                                                                        }
                                                                        StatusErrorLabel.Content = StatusErrorLabel.Content?.ToString() + string.Format(LanguageResourcesBase.Appointments_InValidLocation, appointment.Room_Description_Dutch);
                                                                        StatusErrorLabel.HorizontalAlignment = HorizontalAlignment.Center;
                                                                        StatusErrorLabel.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                                                                        StatusErrorLabel.FontSize = 20;
                                                                        StatusErrorLabel.Margin = new Thickness(15, 0, 15, 5);
                                                                        StatusErrorLabel.Background = new SolidColorBrush(Colors.AliceBlue);
                                                                        StatusErrorLabel.Foreground = new SolidColorBrush(Colors.Red);
                                                                        StatusErrorLabel.Visibility = Visibility.Visible;
                                                                        // The label is inserted only once, however many
                                                                        // wrong-location warnings are appended to it.
                                                                        if (StatusErrorLabel.Parent != StatusDockPanel)
                                                                        {
                                                                            DockPanel.SetDock(StatusErrorLabel, Dock.Top);
                                                                            // The label is inserted at index 0 with Dock.Top,
                                                                            // like the other error labels, so it sits above
                                                                            // StatusText.
                                                                            StatusDockPanel.Children.Insert(0, StatusErrorLabel);
                                                                        }
                                                                        bLocationIsWrong = true;
                                                                        // ScrollToHome brings the warning at the top of the
                                                                        // status area into view.
                                                                        StatusScrollViewer.ScrollToHome();
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    // The saving text is shown before the database call,
                                                                    // so it is visible while SetAppointmentIn runs.
                                                                    strStatus = strStatus + LanguageResourcesBase.Appointment_Saving_Single + "\n\n\n";
                                                                    StatusText.Text = strStatus;
                                                                    StatusText.UpdateLayout();

                                                                    // These flags mean the patient was already in or in
                                                                    // the chair. The check is taken before
                                                                    // SetAppointmentIn changes the properties, so a
                                                                    // repeat scan is reported as "already checked in".
                                                                    AppointmentFlags flagsToCheck = AppointmentFlags.In | AppointmentFlags.In_chair_pre | AppointmentFlags.In_chair | AppointmentFlags.In_chair_ready;
                                                                    // The four flags are combined with a bitwise OR and
                                                                    // tested with AND. Any one of the four bits being
                                                                    // set counts as already in.
                                                                    bool wasAlreadyIn = (appointment.AppointmentProperties & (int)flagsToCheck) != 0;

                                                                    // A false result means the arrival could not be
                                                                    // saved. The appointment stays unmarked, and the
                                                                    // longer waiting time for a wrong location is used.
                                                                    if (!await AppointmentService.SetAppointmentIn(_currentConnection, appointment.AppointmentId, appointment.AppointmentProperties))
                                                                    {
                                                                        // Both 2 s waits here are cancelable. A cancel
                                                                        // during them throws and skips the rest of this
                                                                        // patient's handling.
                                                                        await Task.Delay(2000, token);
                                                                        strStatus = LanguageResourcesBase.Appointment_Saved_Error_Other + "\n";
                                                                        StatusText.Text = strStatus;
                                                                        StatusText.UpdateLayout();
                                                                        await Task.Delay(2000, token);

                                                                        // strStatus is rebuilt from empty here, so it ends
                                                                        // up holding only the invalid-update text built
                                                                        // below.
                                                                        strStatus = "";
                                                                        strHeader = LanguageResourcesBase.Appointment_Saved_Error_Other;
                                                                        strHeader += "\n";
                                                                        strHeader += "\n";


                                                                        // This assignment replaces the error header built
                                                                        // just above, so only date, time and location go
                                                                        // into the invalid-update text.
                                                                        strHeader = string.Format(LanguageResourcesBase.Appointments_At, appointment.BehandelDatum,
                                                                        appointment.BehandelTijd);
                                                                        strHeader += "\n";

                                                                        strHeader += string.Format(LanguageResourcesBase.Appointments_Location, appointment.Room_Description);

                                                                        // Appointments_InValidUpdate receives the date, time
                                                                        // and location text as its single format argument.
                                                                        strStatus = strStatus + string.Format(LanguageResourcesBase.Appointments_InValidUpdate,
                                                                        strHeader) + "\n";

                                                                        // Red marks the failed save. The colour stays until
                                                                        // the next appointment or the next pass sets it
                                                                        // again.
                                                                        StatusText.Foreground = new SolidColorBrush(Colors.Red);
                                                                        StatusText.UpdateLayout();
                                                                        bLocationIsWrong = true;
                                                                        StatusScrollViewer.ScrollToHome();
                                                                    }
                                                                    else
                                                                    {
                                                                        await Task.Delay(2000, token);
                                                                        strStatus = LanguageResourcesBase.Appointment_Saving_Single_Ready + "\n\n\n";
                                                                        StatusText.Text = strStatus;
                                                                        StatusText.UpdateLayout();
                                                                        await Task.Delay(2000, token);

                                                                        // The non-short-circuit "|" evaluates both sides.
                                                                        // The per-appointment text is shown for every
                                                                        // appointment except the last of several, which gets
                                                                        // the "all m checked in" summary.
                                                                        if ((Appointment_Current < Appointments_Counts) |
                                                                            (Appointments_Counts == 1))
                                                                        {
                                                                            // With one appointment, the plain OK text is used.
                                                                            // With three, appointments 1 and 2 get the
                                                                            // one-of-multiple text with (1, 3) and (2, 3), and
                                                                            // appointment 3 gets the summary for 3.
                                                                            if (Appointments_Counts == 1)
                                                                            {
                                                                                strStatus = LanguageResourcesBase.Appointments_HasBeenChecked_OK + "\n\n\n";
                                                                            }
                                                                            else
                                                                            {
                                                                                strStatus = string.Format(LanguageResourcesBase.Appointments_HasBeenChecked_OK_OneOfMultiple, Appointment_Current, Appointments_Counts) + "\n\n\n";
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            // The Contains check keeps the summary from being
                                                                            // appended twice if strStatus already holds it.
                                                                            if (!strStatus.Contains(string.Format(LanguageResourcesBase.Appointments_HasBeenChecked_OK_Multiple, Appointments_Counts)))
                                                                            {
                                                                                // Trailing line breaks are trimmed first, so the
                                                                                // summary always follows the ready text after
                                                                                // exactly one blank line.
                                                                                strStatus = strStatus.TrimEnd(new char[] { '\r', '\n' });
                                                                                strStatus = strStatus + "\n\n" +
                                                                                string.Format(LanguageResourcesBase.Appointments_HasBeenChecked_OK_Multiple, Appointments_Counts) + "\n";
                                                                            }
                                                                        }

                                                                        if (wasAlreadyIn)
                                                                        {
                                                                            // The already-checked-in note is added after the OK
                                                                            // text, again after one blank line. It turns the
                                                                            // text dark blue instead of green.
                                                                            strStatus = strStatus.TrimEnd(new char[] { '\r', '\n' });
                                                                            strStatus = strStatus + "\n\n" + LanguageResourcesBase.Appointments_HasBeenChecked_OK_AlreadyCheckedIn + "\n";
                                                                            StatusText.Foreground = new SolidColorBrush(Colors.DarkBlue);
                                                                        }

                                                                        // This drops the last character, the final "\n" of
                                                                        // each text built above. For example "OK\n\n\n"
                                                                        // becomes "OK\n\n".
                                                                        if (strStatus != string.Empty)
                                                                        {
                                                                            strStatus = strStatus.Substring(0, strStatus.Length - 1);
                                                                            StatusText.Text = strStatus;
                                                                        }

                                                                        StatusText.Text = strStatus;
                                                                        StatusText.UpdateLayout();
                                                                        // This 2 s wait keeps each appointment's result on
                                                                        // screen before the next appointment starts.
                                                                        await Task.Delay(2000, token);
                                                                    }
                                                                }

                                                                strHeader = "";

                                                                // The appointment's paragraph was already added
                                                                // above; a paragraph can be in the document once.
                                                                if (paragraph.Parent == null)
                                                                    ResultRichTextBox.Document.Blocks.Add(paragraph);
                                                            }

                                                            // After a cancel at the end of the appointment loop,
                                                            // the box is set Hidden; the other cancel paths set
                                                            // it Collapsed.
                                                            if (token.IsCancellationRequested)
                                                            {
                                                                ResultRichTextBox.Document.Blocks.Clear();
                                                                ResultRichTextBox.Document = new FlowDocument();
                                                                ResultRichTextBox.Visibility = Visibility.Hidden;
                                                                await GetScreenPictureEmpty(token);
                                                                continue;
                                                            }

                                                            if (paragraph.Parent == null)
                                                                ResultRichTextBox.Document.Blocks.Add(paragraph);
                                                            // Moving the caret to the start and scrolling home
                                                            // shows the list from the first appointment, after
                                                            // ScrollToEnd followed the list while it was built.
                                                            ResultRichTextBox.CaretPosition = ResultRichTextBox.Document.ContentStart;
                                                            ResultRichTextBox.ScrollToHome();
                                                            ResultRichTextBox.Visibility = Visibility.Visible;
                                                            PatientImage.Visibility = Visibility.Visible;
                                                            PatientImage.UpdateLayout();
                                                            StatusText.UpdateLayout();
                                                        }

                                                        await Task.Delay(1, token);

                                                        if (token.IsCancellationRequested)
                                                        {
                                                            ResultRichTextBox.Document.Blocks.Clear();
                                                            ResultRichTextBox.Document = new FlowDocument();
                                                            ResultRichTextBox.Visibility = Visibility.Collapsed;
                                                            await GetScreenPictureEmpty(token);
                                                            await GetScreenPictureEmpty(token);
                                                            continue;
                                                        }
                                                        // Scroll to top at the end of printing the appointments text
                                                        StatusScrollViewer.ScrollToHome();

                                                        // After a wrong location or failed save the result
                                                        // stays on screen 1.5 times as long. For example,
                                                        // 4000 gives 6000.
                                                        if (bLocationIsWrong)
                                                        {
                                                            await ShowWaitingCircle((int)(1.5 * _circleWaitingMilliseconds));
                                                        }
                                                        else
                                                        {
                                                            await ShowWaitingCircle(_circleWaitingMilliseconds);
                                                        }

                                                        // StatusText gets the last built status after the
                                                        // waiting circle. It is replaced by the scan-started
                                                        // text a few lines below.
                                                        StatusText.Text = strStatus;

                                                        // Emptying the label's content makes it blank, so
                                                        // the loop below removes it together with any other
                                                        // blank label.
                                                        StatusErrorLabel.Content = "";
                                                        GridMainRowStatus.Height = GridLength.Auto;
                                                        foreach (var UIEle in StatusDockPanel.Children.Cast<UIElement>().ToList())
                                                        {
                                                            Label lbl = UIEle as Label;
                                                            if (lbl != null)
                                                            {
                                                                if (string.IsNullOrWhiteSpace(lbl.Content?.ToString()))
                                                                {
                                                                    if (lbl.Name != "StatusText")
                                                                        StatusDockPanel.Children.Remove(UIEle);
                                                                }
                                                            }
                                                        }

                                                        // Display Welcome text
                                                        PatientImage.Source = null;
                                                        // The patient picture is cleared and hidden, so no
                                                        // patient's photo stays on the idle screen.
                                                        PatientImage.Visibility = Visibility.Hidden;
                                                        PatientImage.UpdateLayout();

                                                        // The idle welcome uses the override practice name
                                                        // first, then the configured practices, then the
                                                        // generic practice text.
                                                        if (!String.IsNullOrEmpty(_overRulePracticeName))
                                                        {
                                                            // With _overRulePracticeName empty and
                                                            // _practicesAvailable holding a list of practices,
                                                            // the text becomes Welcome_In formatted with that
                                                            // list.
                                                            ResultWelcomeText.Text = _overRulePracticeName;
                                                        }
                                                        else if (!String.IsNullOrEmpty(_practicesAvailable))
                                                        {
                                                            ResultWelcomeText.Text = string.Format(LanguageResourcesBase.Welcome_In, _practicesAvailable);
                                                        }
                                                        else
                                                        {
                                                            ResultWelcomeText.Text = string.Format(LanguageResourcesBase.Welcome_In, LanguageResourcesBase.Welcome_In_Practice);
                                                        }
                                                        ResultWelcomeText.Visibility = Visibility.Visible;

                                                        // The appointment list is discarded before the next
                                                        // cycle, so it cannot reappear for the next patient.
                                                        ResultRichTextBox.Document.Blocks.Clear();
                                                        ResultRichTextBox.Document = new FlowDocument();
                                                        ResultRichTextBox.Visibility = Visibility.Collapsed;

                                                        // The "..." suffix replaces a stage number such as "
                                                        // - 3 / 5" on the screen shown after a patient.
                                                        StatusText.Text = string.Format(LanguageResourcesBase.ScanStarted, "...");
                                                        StatusText.Foreground = new SolidColorBrush(Colors.Black);
                                                        StatusText.UpdateLayout();

                                                        // The language is reset to Dutch so the next patient
                                                        // starts in the same default language.
                                                        LanguageResourcesBase.Invoice_Language_ID = LanguageResourcesBase.LANG_DUTCH;

                                                        await Task.Delay(1, token);
                                                        // As on the error paths, the next cycle is started
                                                        // without being awaited, and the break then ends
                                                        // this call's loop.
                                                        InitializeAsync();
                                                        break;
                                                    }
                                                    else
                                                    {
                                                        // show the connection without its password; one without "Password=" is shown as it is
                                                        intIndex = _currentConnection.IndexOf("Password=");
                                                        // "Server=s;Password=p;Data Source=x" gives
                                                        // "Server=s;Password=NVT;" plus a newline, followed
                                                        // by "Data Source=x". The password value is not
                                                        // shown.
                                                        string strConnectionStart = intIndex == -1 ? _currentConnection : _currentConnection.Substring(0, intIndex + 9) + "NVT;\n";
                                                        // Only the text from the first "Data" after the
                                                        // password onwards is kept. Anything between the
                                                        // password and it is dropped, and without a later
                                                        // "Data" the end is empty.
                                                        intIndex = intIndex == -1 ? -1 : _currentConnection.IndexOf("Data", intIndex + 1);
                                                        string strConnectionEnd = intIndex == -1 ? string.Empty : _currentConnection.Substring(intIndex);
                                                        StatusErrorLabel.Content = string.Format(LanguageResourcesBase.Error_Connection_Not_Valid, strConnectionStart + strConnectionEnd);
                                                        StatusErrorLabel.HorizontalAlignment = HorizontalAlignment.Center;
                                                        StatusErrorLabel.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                                                        StatusErrorLabel.FontSize = 20;
                                                        StatusErrorLabel.Margin = new Thickness(15, 0, 15, 5);
                                                        StatusErrorLabel.Background = new SolidColorBrush(Colors.AliceBlue);
                                                        StatusErrorLabel.Foreground = new SolidColorBrush(Colors.Red);
                                                        StatusErrorLabel.Visibility = Visibility.Visible;
                                                        DockPanel.SetDock(StatusErrorLabel, Dock.Top);
                                                        StatusDockPanel.Children.Insert(0, StatusErrorLabel);
                                                        await Task.Delay(1, token);

                                                        await ShowWaitingCircle(_circleWaitingMilliseconds);

                                                        LanguageResourcesBase.Invoice_Language_ID = LanguageResourcesBase.LANG_DUTCH;

                                                        StatusErrorLabel.Content = "";
                                                        GridMainRowStatus.Height = GridLength.Auto;
                                                        foreach (var UIEle in StatusDockPanel.Children.Cast<UIElement>().ToList())
                                                        {
                                                            Label lbl = UIEle as Label;
                                                            if (lbl != null)
                                                            {
                                                                if (string.IsNullOrWhiteSpace(lbl.Content?.ToString()))
                                                                {
                                                                    if (lbl.Name != "StatusText")
                                                                        StatusDockPanel.Children.Remove(UIEle);
                                                                }
                                                            }
                                                        }

                                                        InitializeAsync();
                                                        break;
                                                    }

                                                }
                                            }
                                        }
                                        else
                                        {
                                            // This branch is reached when the second '/' is
                                            // missing or the date part does not parse. The text
                                            // shown is what remains after the patient number and
                                            // its '/'.
                                            StatusErrorLabel.Content = $"Ongeldige code in scan:\n\n{strQRCodeRead}";
                                            StatusErrorLabel.HorizontalAlignment = HorizontalAlignment.Center;
                                            StatusErrorLabel.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                                            StatusErrorLabel.FontSize = 20;
                                            StatusErrorLabel.Margin = new Thickness(15, 0, 15, 5);
                                            StatusErrorLabel.Background = new SolidColorBrush(Colors.AliceBlue);
                                            StatusErrorLabel.Foreground = new SolidColorBrush(Colors.Red);
                                            StatusErrorLabel.Visibility = Visibility.Visible;
                                            DockPanel.SetDock(StatusErrorLabel, Dock.Top);
                                            StatusDockPanel.Children.Insert(0, StatusErrorLabel);
                                        }
                                    }
                                    else
                                    {
                                        // This branch is reached when the text before the first
                                        // '/' is not an integer, so the full scanned text is
                                        // shown.
                                        StatusErrorLabel.Content = $"Ongeldige code in scan:\n\n{strQRCodeRead}";
                                        StatusErrorLabel.HorizontalAlignment = HorizontalAlignment.Center;
                                        StatusErrorLabel.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                                        StatusErrorLabel.FontSize = 20;
                                        StatusErrorLabel.Margin = new Thickness(15, 0, 15, 5);
                                        StatusErrorLabel.Background = new SolidColorBrush(Colors.AliceBlue);
                                        StatusErrorLabel.Foreground = new SolidColorBrush(Colors.Red);
                                        StatusErrorLabel.Visibility = Visibility.Visible;
                                        DockPanel.SetDock(StatusErrorLabel, Dock.Top);
                                        StatusDockPanel.Children.Insert(0, StatusErrorLabel);
                                    }
                                }


                                // All invalid-code paths end here: show the wrong-code text, wait,
                                // then reset the screen to the idle welcome and start a new cycle.
                                StatusText.Text = LanguageResourcesBase.ScanTheCQRCode_Wrong;
                                // The three invalid-code branches arrive here with an error label
                                // inserted. The missing-newline case arrives with StatusErrorLabel
                                // still empty and never inserted.
                                await Task.Delay(1, token);
                                await ShowWaitingCircle(_circleWaitingMilliseconds);
                                StatusErrorLabel.Content = "";
                                foreach (var UIEle in StatusDockPanel.Children.Cast<UIElement>().ToList())
                                {
                                    Label lbl = UIEle as Label;
                                    if (lbl != null)
                                    {
                                        if (string.IsNullOrWhiteSpace(lbl.Content?.ToString()))
                                        {
                                            if (lbl.Name != "StatusText")
                                                StatusDockPanel.Children.Remove(UIEle);
                                        }
                                    }
                                }

                                ResultRichTextBox.Document.Blocks.Clear();
                                ResultRichTextBox.Document = new FlowDocument();
                                ResultRichTextBox.Visibility = Visibility.Collapsed;

                                // StatusText ends this path with the no-valid-patient text, after
                                // the wrong-code text was shown during the waiting circle.
                                StatusText.Text = LanguageResourcesBase.Appointments_HasBeenChecked_NoValidPatient;

                                DeskTopImage.Source = null;
                                // The camera icon goes back into the patient picture area, as at
                                // the start of the scan.
                                PatientImage.Source = new BitmapImage(new Uri("/images/dome_camera_256.png", UriKind.RelativeOrAbsolute));
                                PatientImage.Visibility = Visibility.Visible;
                                PatientImage.UpdateLayout();

                                // The idle welcome uses the same order as after a patient: the
                                // override name, then the configured practices, then the generic
                                // practice text.
                                if (!string.IsNullOrEmpty(_overRulePracticeName))
                                {
                                    ResultWelcomeText.Text = _overRulePracticeName;
                                }
                                else if (!string.IsNullOrEmpty(_practicesAvailable))
                                {
                                    ResultWelcomeText.Text = string.Format(LanguageResourcesBase.Welcome_In, _practicesAvailable);
                                }
                                else
                                {
                                    ResultWelcomeText.Text = string.Format(LanguageResourcesBase.Welcome_In, LanguageResourcesBase.Welcome_In_Practice);
                                }
                                ResultWelcomeText.Visibility = Visibility.Visible;

                                StatusText.Foreground = new SolidColorBrush(Colors.Black);

                                ResultRichTextBox.Document.Blocks.Clear();
                                ResultRichTextBox.Document = new FlowDocument();
                                ResultRichTextBox.Visibility = Visibility.Collapsed;

                                await Task.Delay(1, token);
                                InitializeAsync();
                                break;
                            }
                            else // continue scanning for code
                            {
                                // Start-up stage 4 takes one pass with no code found.
                                if (FirstScan)
                                {
                                    FirstScan = false;
                                    StatusText.Text = String.Format(LanguageResourcesBase.ScanStarted, " - 4 / 5");
                                    StatusText.UpdateLayout();
                                    // This 500 ms adds to the 500 ms at the end of the pass, so
                                    // stage 4 stays on screen for about one second plus the frame
                                    // time.
                                    await Task.Delay(500, token);
                                }
                                else if (SecondScan)
                                {
                                    // The second stage fades the desktop out, swaps the
                                    // placeholder for the camera picture, then fades the desktop
                                    // back in.
                                    GridDesktop.Opacity = 1;
                                    var fadeOutDesktop = (Storyboard)base.FindResource("FadeOutDesktop");
                                    EventHandler fadedOut = null;
                                    fadedOut = (s, e) => { fadeOutDesktop.Completed -= fadedOut; GridDesktop.Visibility = Visibility.Hidden; GridDesktop.Opacity = 0; };
                                    fadeOutDesktop.Completed += fadedOut;
                                    fadeOutDesktop.Begin();
                                    await Task.Delay(1000, token);
                                    // The placeholder is collapsed only after the fade-out, so the
                                    // switch to the camera picture does not flash.
                                    PlaceholderImage.Visibility = Visibility.Collapsed; // smoothen the last transition after 'fadeoutdesktop'
                                    StatusText.Text = String.Format(LanguageResourcesBase.ScanStarted, " - 5 / 5" + "\n\n" + "Gereed");
                                    StatusText.UpdateLayout();
                                    GridDesktop.Opacity = 0;
                                    // The grid is made visible at opacity 0 just before the
                                    // fade-in, so the camera picture appears gradually instead of
                                    // at once.
                                    GridDesktop.Visibility = Visibility.Visible;
                                    DeskTopImage.Visibility = Visibility.Visible;

                                    var fadeInDesktop = (Storyboard)FindResource("FadeInDesktop");
                                    EventHandler fadedIn = null;
                                    fadedIn = (s, e) => { fadeInDesktop.Completed -= fadedIn; GridDesktop.Visibility = Visibility.Visible; GridDesktop.Opacity = 1; };
                                    fadeInDesktop.Completed += fadedIn;
                                    fadeInDesktop.Begin();
                                    // Together with the fade-out wait, this stage waits 2 s for
                                    // the two fades, plus the 500 ms at the end of the pass.
                                    await Task.Delay(1000, token);

                                    // must be below DeskTopImage.Source = null; else the canvas will not be removed
                                    CanvasOverlay.Height = DeskTopImage.ActualHeight;
                                    // The overlay takes the picture's rendered size, measured
                                    // after the fade-in wait has given layout time to run. A
                                    // collapsed image would report a size of 0.
                                    CanvasOverlay.Width = DeskTopImage.ActualWidth;

                                    SecondScan = false;
                                }
                                else if (ThirdScan)
                                {
                                    // The third stage shows the overlay and the prompt for the
                                    // first time. The steady-state block below then repeats this
                                    // on every later pass.
                                    CanvasOverlay.Visibility = Visibility.Visible;
                                    StatusText.Text = LanguageResourcesBase.ScanTheCQRCode;
                                    ThirdScan = false;
                                }

                                // Once all three stages are done, every further pass without a
                                // code shows the steady scan prompt and overlay.
                                if (FirstScan == false && SecondScan == false && ThirdScan == false)
                                {
                                    // The text is only reassigned when it differs, so a prompt
                                    // that is already shown is not set again on each 500 ms pass.
                                    if (StatusText.Text != LanguageResourcesBase.ScanTheCQRCode)
                                    {
                                        StatusText.Text = LanguageResourcesBase.ScanTheCQRCode;
                                    }
                                    GridDesktop.Visibility = Visibility.Visible;
                                    PlaceholderImage.Visibility = Visibility.Collapsed;
                                    if (DeskTopImage.Visibility != Visibility.Visible)
                                    {
                                        DeskTopImage.Visibility = Visibility.Visible;
                                        DeskTopImage.UpdateLayout();
                                        // When DeskTopImage was not visible, it is shown again,
                                        // and the camera icon is put back into the patient picture
                                        // area.
                                        PatientImage.Source = new BitmapImage(new Uri("pack://application:,,,/images/dome_camera_256.png", UriKind.RelativeOrAbsolute));
                                    }

                                    CanvasOverlay.Visibility = Visibility.Visible;
                                    // Clearing _noRecurrency and setting _isScanningEnabled only
                                    // once the prompt is visible allows frame events from then on,
                                    // during resizing as well.
                                    _noRecurrency = false; // indien de scancode tekst zichtbaar is (scan bezig) dan zijn aankomende events 'tot het borstelen met de resizing' toegestaan

                                    // _isScanningEnabled is set to true on every steady pass.
                                    // Nothing in this method sets it back to false.
                                    _isScanningEnabled = true;

                                }
                                // These lines run on every pass without a code, including the
                                // three start-up stages.
                                StatusText.Visibility = Visibility.Visible;
                                StatusText.UpdateLayout();
                                StatusText.Foreground = new SolidColorBrush(Colors.Black);
                                // The progress bar moves one step on each pass without a code.
                                UpdateProgressBar(this.WaitingProgressBar.Value + 1);

                                // The patient picture area is only reset to the camera icon when
                                // something has hidden it.
                                if (PatientImage.Visibility != Visibility.Visible)
                                {
                                    PatientImage.Visibility = Visibility.Visible;
                                    PatientImage.Source = new BitmapImage(new Uri("pack://application:,,,/images/dome_camera_256.png", UriKind.RelativeOrAbsolute));
                                    PatientImage.UpdateLayout();
                                }
                                ResultRichTextBox.Document.Blocks.Clear();
                                ResultRichTextBox.Document = new FlowDocument();
                                ResultRichTextBox.Visibility = Visibility.Collapsed;

                                // This cancelable 500 ms wait sets the scan pace: roughly two
                                // decode attempts per second, plus the time GetScreenPicture takes
                                // for each frame.
                                await Task.Delay(500, token);
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // A cancel inside a pass is handled here and not rethrown. The
                            // do-while condition then sees the cancelled token, and the loop ends.
                            HideWaitingProgressBar();
                            StatusBarCameraLabel.Content = "Camera is gestopt";
                            // The comparison avoids setting the resizing text and its style again
                            // when it is already shown.
                            if (StatusText.Text != LanguageResourcesBase.IsResizing)
                            {
                                StatusText.Text = LanguageResourcesBase.IsResizing;
                                StatusText.Visibility = Visibility.Visible;
                                StatusText.Foreground = new SolidColorBrush(Colors.Black);
                            }
                            StatusText.UpdateLayout();
                        }
                        catch (Exception ex)
                        {
                            // Other errors in a pass are logged, and the loop carries on with the
                            // next pass unless a cancel, resize or close is pending.
                            SafeLog($"ScanVideoOpQRCode: {ex.Message}");
                            StatusBarCameraLabel.Content = "Camera is gestopt (met foutmelding)";
                            HideWaitingProgressBar();
                        }
                    }
                    while (!token.IsCancellationRequested && !_isResizing && !_isClosing);
                }
                else if(_isClosing == false)
                {

                    // This branch runs when the selected capture is null or not opened and the
                    // window is not closing. A closing window skips it and goes straight to the
                    // finally.
                    GridDesktop.Visibility = Visibility.Visible;
                    GridDesktop.Opacity = 1;
                    // The larger camera icon fills the desktop picture area in place of a live
                    // camera picture.
                    DeskTopImage.Source = new BitmapImage(new Uri("pack://application:,,,/images/dome_camera_512.png", UriKind.RelativeOrAbsolute));
                    DeskTopImage.UpdateLayout();
                    DeskTopImage.Visibility = Visibility.Visible;
                    StatusDockPanel.Visibility = Visibility.Visible;
                    StatusText.Text = LanguageResourcesBase.Error_CameraNotAvailable;
                    StatusText.Visibility = Visibility.Visible;
                    StatusText.UpdateLayout();
                    PatientImage.Source = new BitmapImage(new Uri("/images/dome_camera_256.png", UriKind.RelativeOrAbsolute));
                    PatientImage.Visibility = Visibility.Visible;
                    // Waits 2 s in total without blocking the UI thread, so the "camera not
                    // available" screen is drawn and the window still responds.
                    await Task.Delay(1000);
                    HideWaitingProgressBar();
                    await Task.Delay(1000);
                    HideWaitingProgressBar();
                    // This return leaves the method without starting a new cycle. The finally
                    // block still disposes the token source.
                    return string.Empty;
                }
            }
            catch (OperationCanceledException)
            {
                // This outer handler catches a cancel that happens before the loop, during the 1 s
                // start delay or the first frame grab. Cancels inside the loop have their own
                // handler.
                HideWaitingProgressBar();
                StatusBarCameraLabel.Content = "Camera is gestopt";
                if (StatusText.Text != LanguageResourcesBase.IsResizing)
                {
                    StatusText.Text = LanguageResourcesBase.IsResizing;
                    StatusText.Visibility = Visibility.Visible;
                    StatusText.Foreground = new SolidColorBrush(Colors.Black);
                }
                StatusText.UpdateLayout();
            }
            catch (Exception ex)
            {
                // When the window is closing, an error here is neither logged nor shown, and the
                // method returns at once.
                if (_isClosing == false)
                {
                    // An error outside the loop ends with the same camera-not-available screen as
                    // the closed-camera branch, and no new cycle is started.
                    SafeLog($"ScanVideoOpQRCode 4: {ex.Message}");
                    GridDesktop.Visibility = Visibility.Visible;
                    GridDesktop.Opacity = 1;
                    DeskTopImage.Source = new BitmapImage(new Uri("pack://application:,,,/images/dome_camera_512.png", UriKind.RelativeOrAbsolute));
                    DeskTopImage.UpdateLayout();
                    DeskTopImage.Visibility = Visibility.Visible;
                    StatusDockPanel.Visibility = Visibility.Visible;
                    StatusText.Text = LanguageResourcesBase.Error_CameraNotAvailable;
                    StatusText.Visibility = Visibility.Visible;
                    StatusText.UpdateLayout();
                    PatientImage.Source = new BitmapImage(new Uri("/images/dome_camera_256.png", UriKind.RelativeOrAbsolute));
                    PatientImage.Visibility = Visibility.Visible;
                    await Task.Delay(1000);
                    HideWaitingProgressBar();
                    await Task.Delay(1000);
                    HideWaitingProgressBar();
                }
                return string.Empty;
            }
            finally
            {
                // This runs last on every exit, after any InitializeAsync call made from inside
                // the loop.
                StatusBarCameraLabel.Content = "Camera is gestopt";
                // The token source is disposed and cleared, so the next call always creates a
                // fresh one instead of cancelling a disposed source.
                if (_scanQRCodeCancellation != null)
                {
                    _scanQRCodeCancellation?.Dispose();
                    _scanQRCodeCancellation = null;
                }
                _noRecurrency = false; // prevent pending emgu.cv events that occur during resizing to spill over in 'GetScreenPicture' during new (small or large) picture
            }
            // The method reaches this return after a break, or after the loop ends on a cancel,
            // resize or close.
            return string.Empty;
        }
    }
}
