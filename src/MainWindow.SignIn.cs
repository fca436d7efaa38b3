/*
 * Handles the settings step that runs before the QR reader starts, and the switch from that step
 * to the reader. The practice checkboxes rebuild a welcome line and control whether sign-in is
 * possible, and the option checkboxes set the picture flags. The sign-in click stops the resize
 * timers, saves and restores splitter heights through the registry, and retries the database if it
 * was unavailable. It then releases every capture except the selected camera, removes the settings
 * panels and checks that the chosen capture is open before calling InitializeAsync. The progress
 * bar helpers show, set and hide a shared WaitingProgressBar.
 */
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using SelviNo.Data;
using Automation = System.Windows.Automation;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using Emgu.CV;
using Emgu.CV.Structure;
using Microsoft.Win32;
using ZXing;
using ZXing.EmguCV;
using ZXing.QrCode;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using System.Windows.Input;
using System;
namespace SelviNo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region PRIVATE METHODS
        /// <summary>
        /// Rebuilds the welcome text from every checked practice box, not only the sender, so any
        /// checkbox can share this handler. With "Noord" and "Zuid" checked the loop builds "Noord
        /// en Zuid en ", and the trim below turns it into "Noord en Zuid".
        /// </summary>
        void CheckBoxUnchecked(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox)
            {
                // The settings box is cleared and replaced on each call, so a warning from an
                // earlier call with no practice checked does not stack up.
                SettingsRichTextBox.Visibility = Visibility.Hidden;
                SettingsRichTextBox.Document.Blocks.Clear();
                SettingsRichTextBox.Document = new FlowDocument();
                _practicesAvailable = string.Empty;
                // Sign-in needs a selected camera and scanning enabled; the empty-selection branch
                // below turns it off again regardless.
                InloggenButton.IsEnabled = CameraCombobox.SelectedIndex > -1 && _isScanningEnabled;
                // Children that are not checkboxes are skipped, so other elements can sit in the
                // panel.
                for (int i = 1; i <= StackPanelPracticesAvailable.Children.Count; i++)
                {
                    if (StackPanelPracticesAvailable.Children[i - 1] is CheckBox item)
                    {
                        if (item.IsChecked == true)
                        {
                            _practicesAvailable += item.Content?.ToString() + " en ";
                        }
                    }
                }
                if (!string.IsNullOrEmpty(_practicesAvailable))
                {
                    // Removes the trailing " en " (four characters) left by the last append.
                    _practicesAvailable = _practicesAvailable.Substring(0, _practicesAvailable.Length - 4);
                    SettingsWelcomeText.Text = string.Format(LanguageResourcesBase.Welcome_In, _practicesAvailable);
                }
                else
                {
                    // With no practice checked, a generic welcome is shown, and a two-part warning
                    // in two sizes and colours is written to the settings box while sign-in stays
                    // disabled.
                    SettingsWelcomeText.Text = string.Format(LanguageResourcesBase.Welcome_In, LanguageResourcesBase.Welcome_In_Practice);
                    string text = LanguageResourcesBase.Practice_NotSelected;
                    Paragraph paragraph = new();
                    Run run = new(text);
                    run.FontSize = 20;
                    run.Foreground = new SolidColorBrush(Colors.DarkBlue);
                    paragraph.Inlines.Add(run);
                    TextRange textRange = new TextRange(ResultRichTextBox.Selection.Start, ResultRichTextBox.Selection.End);
                    textRange.ApplyPropertyValue(TextElement.FontSizeProperty, 20.0);
                    run = new(LanguageResourcesBase.Practice_NoLocation);
                    run.FontSize = 18;
                    run.FontStyle = FontStyles.Italic;
                    run.Foreground = new SolidColorBrush(Colors.Red);
                    paragraph.Inlines.Add(run);
                    textRange = new TextRange(ResultRichTextBox.Selection.Start, ResultRichTextBox.Selection.End);
                    textRange.ApplyPropertyValue(TextElement.FontSizeProperty, 20.0);
                    SettingsRichTextBox.Document.Blocks.Add(paragraph);
                    SettingsRichTextBox.Visibility = Visibility.Visible;
                    InloggenButton.IsEnabled = false;
                }
                // _practicesChecked receives the joined list, or an empty string when nothing is
                // checked.
                _practicesChecked = _practicesAvailable;
                // A practice name typed in the options replaces the welcome text in both branches;
                // the text is not trimmed here, so whitespace alone counts as a name.
                if (!string.IsNullOrEmpty(OptionsPracticeNameText.Text))
                {
                    SettingsWelcomeText.Text = OptionsPracticeNameText.Text;
                }
            }
        }
        void OptionsPatientPictureCheckClick(object sender, RoutedEventArgs e)
        {
            CheckBox? item = sender as CheckBox;
            // IsChecked is a nullable bool, so unchecked, indeterminate and a sender that is not a
            // CheckBox all store false. The two handlers below follow the same rule.
            _usePatientPicture = item?.IsChecked == true;
        }
        void OptionsOperatorPictureCheckClick(object sender, RoutedEventArgs e)
        {
            CheckBox? item = sender as CheckBox;
            _useOperatorPicture = item?.IsChecked == true;
        }
        void OptionsShowScanPictureCheckClick(object sender, RoutedEventArgs e)
        {
            CheckBox? item = sender as CheckBox;
            _showScanPicture = item?.IsChecked == true;
        }
        /// <summary>
        /// Runs a countdown followed by the test pictures, with _isLoading held true for the whole
        /// run.
        /// </summary>
        async void TestDurationButtonClick(object sender, RoutedEventArgs e)
        {
            _isLoading = true;
            _showTestPicture = false;
            // The duration is the combobox index in seconds: index 3 gives 3000 ms and a label
            // reading 3 seconds, and no selection (-1) gives -1000.
            _circleWaitingMilliseconds = OptionsDurationCombobox.SelectedIndex * 1000;
            StatusBarCameraLabel.Content = string.Format("Het aftellen van {0} seconden van het het tonen aan de patiënt is begonnen", (_circleWaitingMilliseconds / 1000).ToString());
            // The layout pass and DoEvents come before the first await so the new label and the
            // cleared status text are painted before the countdown begins.
            StatusBarCameraLabel.UpdateLayout();
            StatusText.Text = "";
            DoEvents();

            await ShowWaitingCircle(_circleWaitingMilliseconds);
            ProgressEllipse.Visibility = Visibility.Visible;
            ProgressArc.Visibility = Visibility.Hidden;
            ProgressPercentageText.Visibility = Visibility.Visible;
            // _showTestPicture is set before ShowTestPictures is awaited, and _isLoading is only
            // cleared once that call finishes.
            _showTestPicture = true;
            await ShowTestPictures();
            _isLoading = false;
        }
        /// <summary>
        /// Opens Explorer on the log folder under the roaming application-data folder. It selects
        /// the most recently written .txt file when there is one, and otherwise opens the folder
        /// itself.
        /// </summary>
        void LogFileButtonClick(object sender, RoutedEventArgs e)
        {
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string logFolderPath = System.IO.Path.Combine(appDataPath, @"MeldaVik\Database Test\QRCodeReader Logs");
            if (Directory.Exists(logFolderPath))
            {
                var latestLogFile = new DirectoryInfo(logFolderPath)
                                        .GetFiles("*.txt")
                                        .OrderByDescending(f => f.LastWriteTime)
                                        .FirstOrDefault();
                if (latestLogFile != null)
                {
                    Process.Start("explorer.exe", $"/select,\"{latestLogFile.FullName}\"");
                }
                else
                {
                    Process.Start("explorer.exe", $"\"{logFolderPath}\"");
                }
            }
            else
            {
                MessageBox.Show("Logbestand niet gevonden.", "Fout", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        /// <summary>
        /// Only a Yes answer closes the window; any other answer leaves the settings step as it is.
        /// </summary>
        void CancelClick(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = CustomMessageBox.Show("Het opnieuw instellen van praktijken kan niet zonder de QR-code lezer te sluiten" + Environment.NewLine + Environment.NewLine + "Nu afsluiten?", MessageBoxResult.Yes);
            if (result == MessageBoxResult.Yes)
            {
                Close();
            }
        }
        /// <summary>
        /// Preview events tunnel before Click, so _isLoading is already true when InloggenClick
        /// starts; InloggenClick sets it back to false.
        /// </summary>
        void InloggenButtonPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            _isLoading = true;
        }

        void InloggenButtonPreviewKeyDown(object sender, KeyEventArgs e)
        {
            _isLoading = true;
        }
        /// <summary>
        /// Moves from the settings step to the reader. Every path out of this method leaves the
        /// settings panels hidden; only the path that reaches the end clears _isStartingQRReader
        /// and _isResizing and starts the reader.
        /// </summary>
        async void InloggenClick(object sender, RoutedEventArgs e)
        {
            resizeDelayTimer.Stop();
            // Removing the handler before adding it keeps exactly one subscription, however often
            // the button is clicked. Removing a handler that is not attached does nothing, and the
            // timer is left stopped.
            resizeDelayTimer.Tick -= ResizeDelayTimerTick; // Remove the previous subscription
            resizeDelayTimer.Tick += ResizeDelayTimerTick;
            resizeDelayTimer.Interval = TimeSpan.FromMilliseconds(300);
            resizeDelayTimer.Stop();
            resizeCompletionTimeout.Stop();
            // The timeout handler is detached here and reattached in the finally block below, so
            // repeated clicks never give it two subscriptions.
            resizeCompletionTimeout.Tick -= ResizeCompletionTimeoutTick;
            _isStartingQRReader = true;
            _isStepSettings = false;
            _isResizing = true;
            _isLoading = false;
            _showTestPicture = false;
            SelectCheckOnPracticeLabel.Visibility = Visibility.Hidden;
            SettingsPracticesDockPanel.Visibility = Visibility.Hidden;
            SettingsWelcomeDockPanel.Visibility = Visibility.Hidden;
            StatusbarCameraStatusImageError.Visibility = Visibility.Hidden;
            StatusBarCameraLabelError.Visibility = Visibility.Hidden;
            SettingsPracticesDockPanel.Visibility = Visibility.Hidden;
            CamerasDockPanel.Visibility = Visibility.Hidden;
            // Cancels a picture sequence still running from the test-duration button, if one was
            // started.
            if (_showPicturesCancellation != null)
            {
                _showPicturesCancellation.Cancel();
            }
            GridMainRowInfo4.MinHeight = 170;
            StatusScrollViewer.SetValue(Grid.RowProperty, 3);
            try
            {
                // CreateSubKey opens the key or creates it, and stores the row-3 height of the
                // settings layout. A registry failure is only logged, and sign-in continues.
                using var registryKey = Registry.CurrentUser.CreateSubKey(_registryPath + "QRCodeReader");
                registryKey?.SetValue("SplitterHorizontalHeightStepSettings", GridMain.RowDefinitions[3].ActualHeight);
            }
            catch (Exception ex)
            {
                SafeLog("InloggenClick SplitterHorizontalHeightStepSettings: " + ex.Message);
            }

            try
            {
                // Clamps the stored height to between 1 and the window height minus 100 before
                // using it as a star value. A stored 0.4 becomes 1, and 800 in a 600-high window
                // becomes 500.
                double verticalValue = _splitterHorizontalHeightStepQRCode;
                if (verticalValue < 1)
                {
                    verticalValue = 1;
                }
                double windowHeight = this.Height - 100;
                if (verticalValue > windowHeight)
                {
                    verticalValue = windowHeight;
                }
                if (SplitterHorizontal is not null)
                {
                    var parentGrid = SplitterHorizontal.Parent as System.Windows.Controls.Grid;
                    if (parentGrid is not null)
                    {
                        if (parentGrid.ColumnDefinitions.Count > 0)
                        {
                            parentGrid.RowDefinitions[3].Height = new(verticalValue, GridUnitType.Star);
                        }
                    }
                    else
                    {
                        SafeLog("verticalValue in InloggenClick: " + verticalValue);
                    }
                }
            }
            catch (Exception ex)
            {
                SafeLog("InloggenClick: " + ex.Message);
            }
            GridDesktop.Opacity = 1.0;
            GridDesktop.Visibility = Visibility.Visible;
            DeskTopImage.Visibility = Visibility.Hidden;
            DeskTopImage.Source = null;
            if (!_isDatabaseAvailable)
            {
                // Hides the password before the connection string is shown: keeps everything up to
                // and including "Password=" (9 characters), writes "NVT;" in its place, then
                // appends from the next "Data" after it onward, or nothing when none follows. A
                // string without "Password=" holds no password and is shown as it is.
                string tempConnection = _currentConnection;
                int startpoint = tempConnection.IndexOf("Password=");
                if (startpoint != -1)
                {
                    string upToPassword = tempConnection[..(startpoint + 9)];
                    startpoint = tempConnection.IndexOf("Data", startpoint);
                    string afterPassword = startpoint == -1 ? string.Empty : tempConnection.Substring(startpoint);
                    // For example, "Provider=P;Password=abc;Data Source=x" is shown as
                    // "Provider=P;Password=NVT;Data Source=x".
                    tempConnection = upToPassword + "NVT;" + afterPassword;
                }
                MessageBox.Show($"De database met provider\n\n{tempConnection}\n\nis niet beschikbaar\n\nEr wordt getracht nogmaals te verbinden", "MeldaVik", MessageBoxButton.OK, MessageBoxImage.Warning);
                // This check runs synchronously on the UI thread, so the window freezes until the
                // OLE DB open succeeds or fails. The reader only starts when this second attempt
                // succeeds.
                _isDatabaseAvailable = CheckDatabase();
                // This return leaves the panels hidden above as they are, and leaves
                // _isStartingQRReader and _isResizing set to true.
                if (!_isDatabaseAvailable) { return; }
            }
            _isResizing = true;
            try
            {
                for (int i = 0; i < CameraSlots; i++)
                {
                    // Releases and disposes every capture slot except the one mapped to the
                    // selected camera, so only that device stays open for the reader. The loop
                    // assumes that the combobox index is valid in _availableCamera2CaptureID; a
                    // bad index throws and is only logged by the outer catch.
                    if (i != _availableCamera2CaptureID[_cameraComboboxListindex])
                    {
                        // Each slot has its own try block, so a failed release is logged and the
                        // loop goes on to the next slot. A released slot is set to null so the
                        // null checks skip it later.
                        try
                        {
                            if (videoCaptures[i] != null)
                            {
                                videoCaptures[i].Release();
                                videoCaptures[i].Dispose();
                                videoCaptures[i] = null;
                            }

                        }
                        catch (Exception ex)
                        {
                            SafeLog("Error disposing capture in InloggenClick 1: " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SafeLog("InloggenClick 1: " + ex.Message);
            }
            ProgressDescriptionText.Visibility = Visibility.Hidden;
            // The trimmed practice name is kept for the reader before the options panel that holds
            // it is removed below.
            _overRulePracticeName = OptionsPracticeNameText.Text.Trim();
            // Each child list is copied with ToList first, because a UIElementCollection cannot be
            // changed while it is being enumerated.
            foreach (UIElement child in StackPanelPracticesAvailable.Children.Cast<UIElement>().ToList())
            {
                StackPanelPracticesAvailable.Children.Remove(child);
            }
            StackPanelPracticesAvailableScrollViewer.Visibility = Visibility.Hidden;
            StackPanelPracticesAvailable.Visibility = Visibility.Hidden;
            InloggenButton.Visibility = Visibility.Hidden;
            SettingsWelcomeDockPanel.Visibility = Visibility.Hidden;
            ResultWelcomeText.Text = string.Empty;

            StatusDockPanel.Visibility = Visibility.Visible;
            StatusScrollViewer.Visibility = Visibility.Visible;
            foreach (UIElement child in CamerasDockPanel.Children.Cast<UIElement>().ToList())
            {
                CamerasDockPanel.Children.Remove(child);
            }
            CamerasDockPanel.Visibility = Visibility.Hidden;


            // Clear child items
            foreach (UIElement child in SettingsWelcomeDockPanel.Children.Cast<UIElement>().ToList())
            {
                SettingsWelcomeDockPanel.Children.Remove(child);
            }
            // The welcome and options panels are removed from their parents, and this method does
            // not add them back.
            var parent = SettingsWelcomeDockPanel.Parent as System.Windows.Controls.Panel;
            parent?.Children.Remove(SettingsWelcomeDockPanel);
            // Clear child items
            foreach (UIElement child in OptionsDockPanel.Children.Cast<UIElement>().ToList())
            {
                OptionsDockPanel.Children.Remove(child);
            }
            parent = OptionsDockPanel.Parent as System.Windows.Controls.Panel;
            parent?.Children.Remove(OptionsDockPanel);


            // Shows the result and status areas and hides every settings-step control that the
            // reader does not use.
            ResultDockPanel.Visibility = Visibility.Visible;
            StatusDockPanel.Visibility = Visibility.Visible;
            StatusScrollViewer.Visibility = Visibility.Visible;
            SettingsRichTextBox.Visibility = Visibility.Hidden;
            TestDurationButton.Visibility = Visibility.Hidden;
            ProgressPercentageText.Visibility = Visibility.Hidden;
            ProgressArc.Visibility = Visibility.Hidden;
            ProgressEllipse.Visibility = Visibility.Hidden;
            PlaceholderImage.Visibility = Visibility.Hidden;
            DeskTopImage.Visibility = Visibility.Visible;

            try
            {
                // A closed or missing capture takes the camera-unavailable branch below, and the
                // reader does not start.
                if (videoCaptures[_availableCamera2CaptureID[_cameraComboboxListindex]] == null || !videoCaptures[_availableCamera2CaptureID[_cameraComboboxListindex]].IsOpened)
                {
                    GridDesktop.Opacity = 1.0;
                    DeskTopImage.Source = new BitmapImage(new Uri("pack://application:,,,/images/dome_camera_512.png"));
                    DeskTopImage.UpdateLayout();
                    DeskTopImage.Visibility = Visibility.Visible;
                    StatusDockPanel.Visibility = Visibility.Visible;
                    StatusText.Text = LanguageResourcesBase.Error_CameraNotAvailable;
                    StatusText.Visibility = Visibility.Visible;
                    StatusText.UpdateLayout();

                    PatientImage.Source = new BitmapImage(new Uri("/images/dome_camera_256.png", UriKind.Relative));
                    PatientImage.Visibility = Visibility.Visible;

                    // Waits one second without blocking the UI thread, so the placeholder
                    // images and status text show before the message box.
                    await Task.Delay(1000);
                    // The waiting bar is hidden before the modal message, so it does not stay on
                    // screen behind the dialog.
                    HideWaitingProgressBar();
                    MessageBox.Show("De camera is niet beschikbaar. Probeer een andere camera.", "MeldaVik", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            catch (Exception ex)
            {
                SafeLog("InloggenClick 2: " + ex.Message);
                GridDesktop.Opacity = 1.0;
                DeskTopImage.Source = new BitmapImage(new Uri("pack://application:,,,/images/dome_camera_512.png"));
                DeskTopImage.UpdateLayout();
                DeskTopImage.Visibility = Visibility.Visible;
                StatusDockPanel.Visibility = Visibility.Visible;
                StatusText.Text = LanguageResourcesBase.Error_CameraNotAvailable;
                StatusText.Visibility = Visibility.Visible;
                StatusText.UpdateLayout();

                PatientImage.Source = new BitmapImage(new Uri("/images/dome_camera_256.png", UriKind.Relative));
                PatientImage.Visibility = Visibility.Visible;

                await Task.Delay(1000);
                HideWaitingProgressBar();
                MessageBox.Show(ex.Message + Environment.NewLine + "De camera is niet beschikbaar. Probeer een andere camera.", "MeldaVik", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            finally
            {
                // The finally block runs on every path, including the two returns above. The
                // timeout handler is therefore attached and the interval set to 10 seconds even
                // when the reader does not start; the timer itself is not started here.
                resizeCompletionTimeout.Tick += ResizeCompletionTimeoutTick; // Initialize the timeout
                resizeCompletionTimeout.Interval = TimeSpan.FromSeconds(10);
            }
            // The flags are cleared only on the success path, just before InitializeAsync, which
            // is not awaited here.
            _isResizing = false;
            _isStartingQRReader = false;
            InitializeAsync();
        }

        /// <summary>
        /// Tests the connection string by opening and closing an OLE DB connection. Each exception
        /// type is logged with its stack trace, and the method returns false; the using block
        /// disposes the connection on both outcomes.
        /// </summary>
        public bool CheckDatabase()
        {
            try
            {
                using (OleDbConnection connection = new OleDbConnection(_currentConnection))
                {
                    connection.Open();
                    connection.Close();
                    return true;
                }
            }
            catch (OleDbException ex)
            {
                SafeLog("CheckDatabase - OleDbException: " + ex.Message + "\nStackTrace: " + ex.StackTrace);
            }
            catch (InvalidOperationException ex)
            {
                SafeLog("CheckDatabase - InvalidOperationException: " + ex.Message + "\nStackTrace: " + ex.StackTrace);
            }
            catch (Exception ex)
            {
                SafeLog("CheckDatabase - General Exception: " + ex.Message + "\nStackTrace: " + ex.StackTrace);
            }
            return false;
        }
        /// <summary>
        /// Shows the waiting bar.
        /// </summary>
        private async Task<bool> ShowWaitingProgressBar()
        {
            // Only a Hidden bar is shown, so a Collapsed bar stays as it is. The 100 ms delay lets
            // the bar render before the caller goes on, and the result is always true.
            if (WaitingProgressBar.Visibility == Visibility.Hidden)
            {
                WaitingProgressBar.Width = 150;
                WaitingProgressBar.Visibility = Visibility.Visible;
                await Task.Delay(100);
            }
            return true;
        }
        /// <summary>
        /// Values above Maximum wrap back to Minimum, so with a maximum of 100 a value of 105 shows
        /// as the minimum. Invoke blocks the caller until the dispatcher applies the value at
        /// Background priority.
        /// </summary>
        private void UpdateProgressBar(double value)
        {
            try
            {
                if (value > WaitingProgressBar.Maximum)
                {
                    value = WaitingProgressBar.Minimum;
                }
                this.Dispatcher.Invoke(() => WaitingProgressBar.Value = value, System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                // A failure is logged and also shown in a message box, so the caller never sees
                // the exception.
                SafeLog("UpdateProgressBar: " + ex.Message);
                MessageBox.Show("UpdateProgressBar fout" + Environment.NewLine + ex.Message, "QR-code", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        private void HideWaitingProgressBar()
        {
            if (WaitingProgressBar.Visibility == Visibility.Visible)
            {
                WaitingProgressBar.Visibility = Visibility.Hidden;
            }

            // The width is reset to 0 even when the bar was already hidden; ShowWaitingProgressBar
            // sets it back to 150.
            WaitingProgressBar.Width = 0;
        }
        #endregion
    }
}
