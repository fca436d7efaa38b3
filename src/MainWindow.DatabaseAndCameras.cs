/*
 * Loads the database settings from the current user's registry, builds the OLE DB connection
 * string, and sets production or test mode, the data folder and the window title. It also converts
 * images between Emgu, GDI+ and WPF types, pumps the dispatcher, and finds a ScrollViewer in the
 * visual tree. GetAllCameras probes the capture slots and measures each camera's brightness range.
 * It tests one frame per camera and fills the camera rich text box and the combobox.
 * InitializeAsync resets timers and the scan cancellation source, shows the placeholder screen and
 * starts QR scanning. The methods share _currentConnection, _isProduction, videoCaptures, the
 * brightness arrays and the slot map in _availableCamera2CaptureID.
 */
using Microsoft.Win32;
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SelviNo.Data;
using ZXing;
using ZXing.Common;
using Emgu.CV;
using Emgu.CV.Structure;
using Emgu.CV.CvEnum;


namespace SelviNo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Everything before the await at the end runs synchronously, so the connection, mode and
        /// title fields are already set when a caller's call returns.
        /// </summary>
        private async void GetDatabaseProperties()
        {
            try
            {
                // The key is opened read-only under the current user and is released at the end of
                // the try block by the using declaration.
                using var key = Registry.CurrentUser.OpenSubKey(_registryPath + "StartUp");
                string currentDatabaseNameAndDirectory = String.Empty;

                // A missing key or a missing value skips to the default test database. An empty
                // value takes neither branch, so the path stays empty and _currentConnection keeps
                // whatever it held before.
                if (key != null && key.GetValue("DatabaseNameAndDirectory") != null)
                {
                    var value = key.GetValue("DatabaseNameAndDirectory");
                    if (value != null)
                    {
                        string? database = value.ToString();
                        if (!string.IsNullOrEmpty(database))
                        {
                            // The extension is matched with Contains, not at the end of the path,
                            // so ".mdf" anywhere in the path chooses the SQL Server branch.
                            if (database.Contains(".accdb"))
                            {
                                _currentConnection = @"Provider=Microsoft.ACE.OLEDB.12.0;User Id=admin;Password=;Data Source=" + database;
                            }
                            else if (database.Contains(".mdf"))
                            {
                                // Each missing registry value becomes an empty string, so the
                                // connection string is still built, with empty parts.
                                string sqlServerDataSource = key.GetValue("SQLServer_DataSource")?.ToString() ?? "";
                                string sqlServerInitialCatalog = key.GetValue("SQLServer_InitialCatalog")?.ToString() ?? "";
                                string sqlServerUserId = key.GetValue("SQLServer_UserId")?.ToString() ?? "";
                                string sqlServerPoolParams = key.GetValue("SQLServer_PoolParams")?.ToString() ?? "";
                                string sqlServerPassword = string.Empty;

                                // Without a user id, no password is read, because the connection
                                // then uses Windows integrated security.
                                if (string.IsNullOrEmpty(sqlServerUserId))
                                {
                                    sqlServerPassword = "";
                                }
                                else
                                {
                                    // The stored registry value is passed with _encryptionKey
                                    // through PatientService.GetPasswordHashed. The result is used
                                    // as the password text in the connection string.
                                    var pwd = key.GetValue("SQLServer_Password_Hashed")?.ToString() ?? string.Empty;
                                    if (pwd != null)
                                    {
                                        sqlServerPassword = pwd.ToString();
                                        sqlServerPassword = PatientService.GetPasswordHashed(sqlServerPassword, _encryptionKey);
                                    }
                                    // An empty result from the step above falls back to a fixed
                                    // password instead of an empty one.
                                    if (string.IsNullOrEmpty(sqlServerPassword))
                                        sqlServerPassword = "<sql-server-default-password>";
                                }

                                if (string.IsNullOrEmpty(sqlServerUserId))
                                {
                                    // The pool parameters are appended straight after the catalog
                                    // with no separator, so the stored value must start with its
                                    // own semicolon to form separate keys.
                                    _currentConnection = @"Provider=SQLOLEDB;Data Source=" + sqlServerDataSource + ";Integrated Security=SSPI;Initial Catalog=" + sqlServerInitialCatalog + sqlServerPoolParams;
                                }
                                else
                                {
                                    _currentConnection = @"Provider=SQLOLEDB;Data Source=" + sqlServerDataSource + ";Initial Catalog=" + sqlServerInitialCatalog + ";User Id=" + sqlServerUserId + ";Password=" + sqlServerPassword + sqlServerPoolParams;
                                }

                                // This is the only place the flag is set. The method never sets it
                                // back to false, so it stays true from an earlier SQL Server load.
                                _isSQLServer = true;
                            }
                            else
                            {
                                // Any other extension, such as .mdb, also uses the ACE OLE DB
                                // provider with the path as data source.
                                _currentConnection = @"Provider=Microsoft.ACE.OLEDB.12.0;User Id=admin;Password=;Data Source=" + database;
                            }
                            currentDatabaseNameAndDirectory = database;
                        }
                    }
                }
                else
                {
                    // With no registry setting, the default database lies in the roaming
                    // application data folder, and its path contains "Test", so the app starts in
                    // test mode.
                    currentDatabaseNameAndDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\TabDents\Database Test\MeldaVik.mdb";
                    _currentConnection = @"Provider=Microsoft.ACE.OLEDB.12.0;User Id=admin;Password=;Data Source=" + currentDatabaseNameAndDirectory;
                }

                _currentDatabaseNameAndDirectory = currentDatabaseNameAndDirectory;
                if (_currentDatabaseNameAndDirectory.Contains("MeldaVikSQL.mdf"))
                    _currentDatabaseNameAndDirectory = _currentDatabaseNameAndDirectory.Replace(@"\TabDentsSQL.mdf", @"\TabDentsSQL.ini");

                // Test or production is decided only by whether the full path contains "Test",
                // case-sensitively. For example, a folder named "Database Test" makes any database
                // in it a test database.
                if (currentDatabaseNameAndDirectory.Contains("Test"))
                {
                    _isProduction = false;
                    // For the known file names, the folder is the path with the file name cut off,
                    // keeping the trailing backslash.
                    if (currentDatabaseNameAndDirectory.Contains("MeldaVik.mdb"))
                        _currentPathDatabase = currentDatabaseNameAndDirectory.Replace(@"\MeldaVik.mdb", @"\");
                    else if (currentDatabaseNameAndDirectory.Contains("MeldaVik.accdb"))
                        _currentPathDatabase = currentDatabaseNameAndDirectory.Replace(@"\MeldaVik.accdb", @"\");
                    else if (currentDatabaseNameAndDirectory.Contains("MeldaVikSQL.mdf"))
                        _currentPathDatabase = currentDatabaseNameAndDirectory.Replace(@"\MeldaVikSQL.mdf", @"\");
                    else
                        _currentPathDatabase = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + @"\TabDents\Database Test\";
                }
                else
                {
                    _isProduction = true;
                    if (currentDatabaseNameAndDirectory.Contains("MeldaVik.mdb"))
                        _currentPathDatabase = currentDatabaseNameAndDirectory.Replace(@"\MeldaVik.mdb", @"\");
                    else if (currentDatabaseNameAndDirectory.Contains("MeldaVik.accdb"))
                        _currentPathDatabase = currentDatabaseNameAndDirectory.Replace(@"\MeldaVik.accdb", @"\");
                    else if (currentDatabaseNameAndDirectory.Contains("MeldaVikSQL.mdf"))
                        _currentPathDatabase = currentDatabaseNameAndDirectory.Replace(@"\MeldaVikSQL.mdf", @"\");
                    else
                        // Another production database name: its own folder, not the test folder.
                        _currentPathDatabase = Path.GetDirectoryName(currentDatabaseNameAndDirectory) + @"\";
                }

                // Production shows a plain title. Test adds the entry assembly version, or "niet
                // bepaald" when none is found, and DateCompiled.
                if (_isProduction)
                    this.Title = "MeldaVik QR-code Reader - Productie";
                else
                {
                    string currentVersion = Assembly.GetEntryAssembly()?.GetName()?.Version?.ToString() ?? "niet bepaald";
                    this.Title = "MeldaVik QR-code Reader - Test - Versie " + currentVersion + DateCompiled;
                }

                // This exception is caught by the catch below, so an uninitialized connection ends
                // in a log line and a warning box, not a crash.
                if (string.IsNullOrEmpty(_currentConnection))
                    throw new InvalidOperationException("Datasource is not initialized.");
            }
            catch (Exception ex)
            {
                SafeLog("GetDatabaseProperties: " + ex.Message);
                MessageBox.Show("GetDatabaseProperties fout" + Environment.NewLine + ex.Message, "QR-code", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // The logger is set up after the try, so it runs on success and on failure. It uses
            // whatever _isProduction holds by then.
            Logger.Initialize(_isProduction);
            SafeLog("Starten van MeldaVik QR-code lezer");
            await Task.Delay(1);
        }

        private static string FormatVersion(Version version, int minTokens = 2, int maxTokens = 4)
        {
            int[] tokens =
            [
                version.Major,
                version.Minor,
                version.Build,
                version.Revision
            ];

            var lastTokenIndex = maxTokens;
            // Only trailing zeros are removed. A zero inside, as in 1.0.3, stays because the loop
            // stops at the first non-zero part from the right.
            while (lastTokenIndex > minTokens && tokens[lastTokenIndex - 1] == 0)
                lastTokenIndex -= 1;
            return string.Join(".", tokens.Take(lastTokenIndex));
        }

        /// <summary>
        /// Converts an Emgu image to a BitmapImage.
        /// </summary>
        /// <param name="image"></param>
        /// <returns></returns>
        private static BitmapImage ConvertToBitmapImage(Image<Bgr, byte> image)
        {
            using MemoryStream memory = new MemoryStream();
            using System.Drawing.Bitmap bitmap = image.ToBitmap();
            // The image is encoded as PNG into memory, so WPF can decode it as a BitmapImage.
            bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
            memory.Position = 0;
            BitmapImage bitmapimage = new BitmapImage();
            bitmapimage.BeginInit();
            bitmapimage.StreamSource = memory;
            // OnLoad makes EndInit decode the whole stream at once, so the BitmapImage stays
            // usable after the using disposes the memory stream.
            bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapimage.EndInit();
            return bitmapimage;
        }

        /// <summary>
        /// Same PNG round trip as the Emgu overload, starting from a GDI+ image.
        /// </summary>
        private static BitmapImage ConvertToBitmapImage(System.Drawing.Image image)
        {
            using MemoryStream memory = new MemoryStream();
            image.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
            memory.Position = 0;
            BitmapImage bitmapimage = new BitmapImage();
            bitmapimage.BeginInit();
            bitmapimage.StreamSource = memory;
            bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapimage.EndInit();
            return bitmapimage;
        }

        private static System.Drawing.Image ConvertToDrawingImage(BitmapImage bitmapImage)
        {
            // Not disposed here: GDI+ reads the returned image from this stream for as long as the
            // image lives.
            MemoryStream memory = new MemoryStream();
            // The WPF bitmap is PNG-encoded into memory and then read back by GDI+, which keeps a
            // lossless copy of the pixels.
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmapImage));
            encoder.Save(memory);
            memory.Position = 0;
            return System.Drawing.Image.FromStream(memory);
        }

        /// <summary>
        /// Lets the dispatcher run its pending work, such as rendering the progress bar, before it returns.
        /// </summary>
        private static void DoEvents()
        {
            try
            {
                // The callback is queued at Background priority, which is below rendering and
                // input. PushFrame therefore runs all higher-priority pending work before
                // ExitFrame ends the nested loop.
                DispatcherFrame frame = new DispatcherFrame();
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(ExitFrame), frame);
                Dispatcher.PushFrame(frame);
            }
            catch (Exception ex)
            {
                // A failure to pump the dispatcher is only logged, and the caller goes on.
                Logger.Write("DoEvents: " + ex.Message);
            }
        }


        /// <summary>
        /// Setting Continue to false ends the nested loop started by PushFrame in DoEvents.
        /// </summary>
        private static object? ExitFrame(object f)
        {
            ((DispatcherFrame)f).Continue = false;
            return null;
        }

        /// <summary>
        /// Depth-first search of the visual tree. Returns the first ScrollViewer met in child
        /// order, or null if the subtree holds none.
        /// </summary>
        private ScrollViewer? GetScrollViewer(DependencyObject o)
        {
            // Return the DependencyObject if it is a ScrollViewer
            if (o is ScrollViewer viewer)
            {
                return viewer;
            }

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(o); i++)
            {
                var child = VisualTreeHelper.GetChild(o, i);
                var scrollViewer = GetScrollViewer(child);
                if (scrollViewer != null)
                {
                    return scrollViewer;
                }
            }

            return null;
        }

        private void SetCameraStatus(string iconType, FontWeight weight, System.Windows.Media.Color color)
        {
            // Any iconType other than "red" or "green" shows the neutral camera icon.
            string iconPath = iconType == "red" ? "/images/dome_camera_16_red.png" : iconType == "green" ? "/images/dome_camera_16_green.png" : "/images/dome_camera_16.png";
            StatusbarCameraStatusImage.Source = new BitmapImage(new Uri($"pack://application:,,,{iconPath}", UriKind.RelativeOrAbsolute));
            StatusBarCameraLabel.FontWeight = weight;
            StatusBarCameraLabel.Foreground = new SolidColorBrush(color);
        }


        private void GetAllCameras()
        {
            try
            {
                // The welcome text shows progress while the slots are probed. The dot count grows
                // by one per slot, for example slot 2 shows six dots.
                SettingsWelcomeText.Text = string.Format(LanguageResourcesBase.Welcome_Loading, "....");

                double currentBrightness = 0;
                double minBrightness = 0;
                double maxBrightness = 0;
                int count = 0;
                // The combobox is unbound before the list is rebuilt, so it never shows the old
                // camera list during the scan.
                CameraCombobox.ItemsSource = null;
                AvailableCameras = null;
                AvailableCameras = new List<int>();

                // Probes DirectShow device indices 0 to 4, one per videoCaptures slot. Cameras at
                // index 5 or higher are never found.
                for (int i = 0; i < CameraSlots; i++)
                {
                    SettingsWelcomeText.Text = string.Format(LanguageResourcesBase.Welcome_Loading, "...." + new string('.', i));

                    // A capture object is created for every slot, whether or not a device answers.
                    // Only opened ones are added to the lists.
                    videoCaptures[i] = new VideoCapture(i, Emgu.CV.VideoCapture.API.DShow);
                    if (videoCaptures[i].IsOpened)
                    {
                        using (var frame = new Emgu.CV.Mat())
                        {
                            if (videoCaptures[i] != null)
                            {
                                if (videoCaptures[i].IsOpened)
                                {
                                    // best to determine brightness... Other parameters not found
                                    AvailableCameras.Add(i);
                                    // count is the camera's position among the opened devices, and
                                    // i is its device index. For example, with devices 0 and 2
                                    // open the map becomes [0]=0 and [1]=2, and the later loop and
                                    // the combobox use that position.
                                    _availableCamera2CaptureID[count] = i;

                                    try
                                    {
                                        // Each camera starts from zero, so a failed sweep keeps no
                                        // values of the camera before it.
                                        currentBrightness = 0; minBrightness = 0; maxBrightness = 0;
                                        // The current brightness is read first, so it can be
                                        // restored after the sweep.
                                        currentBrightness = videoCaptures[i].Get(CapProp.Brightness);

                                        // The sweep sets 0, 5, ..., 255. The value read back right
                                        // after setting 0 is taken as the minimum and the one
                                        // after 255 as the maximum, which is what the driver
                                        // accepts at each end.
                                        for (double value = 0; value <= 255; value += 5)
                                        {
                                            videoCaptures[i].Set(CapProp.Brightness, value);
                                            double brightness = videoCaptures[i].Get(CapProp.Brightness);
                                            if (value == 0) { minBrightness = brightness; }
                                            else if (value == 255) { maxBrightness = brightness; }
                                        }

                                        // Puts the camera back at the brightness it had before the
                                        // sweep.
                                        videoCaptures[i].Set(CapProp.Brightness, currentBrightness);
                                    }
                                    catch (Exception ex)
                                    {
                                        SafeLog("GetAllCameras 1: " + ex.Message);
                                        // The error is shown in the result text only outside
                                        // production.
                                        if (!_isProduction)
                                        {
                                            ResultWelcomeText.Text = ex.Message;
                                            // Only outside production does a failed sweep force a
                                            // 0 to 1 range. In production the range keeps what was
                                            // read before the failure, else 0 to 0, which leaves
                                            // the brightness to the pc.
                                            minBrightness = 0;
                                            maxBrightness = 1;
                                        }
                                    }

                                    // A slider value that is already non-zero is kept, so a rescan
                                    // does not overwrite a setting made earlier.
                                    if (_brightnessSlider2CaptureID[count] == 0)
                                        _brightnessSlider2CaptureID[count] = currentBrightness;

                                    _brightnessSliderMinimum2CaptureID[count] = minBrightness;
                                    _brightnessSliderMaximum2CaptureID[count] = maxBrightness;
                                    // The tick step splits the range into 100 parts. For example,
                                    // a range from -64 to 64 gives a tick of 1.28.
                                    _brightnessSliderTickFrequency2CaptureID[count] = (maxBrightness - minBrightness) / 100;

                                    count += 1;
                                }
                            }
                        }
                    }
                }

                // The display part runs only if at least one device opened in the probe loop
                // above.
                if (AvailableCameras.Count > 0)
                {

                    if (AvailableCameras == null || AvailableCameras.Count == 0)
                    {
                        CameraLabel.Visibility = Visibility.Hidden;
                        return;
                    }

                    if (cameraImages == null)
                    {
                        CameraLabel.Visibility = Visibility.Hidden;
                        return;
                    }

                    // An unset selection of -1 is reset to the first camera.
                    if (_cameraComboboxListindex == -1 || _cameraComboboxListindex > AvailableCameras.Count)
                        _cameraComboboxListindex = 0;

                    List<string> cameraNames = new();

                    Paragraph paragraph = new Paragraph();
                    Run cameraRun = new Run("");
                    Run paragraphBefore = new Run("");
                    Run paragraphAfter = new Run("");

                    for (int i = 0; i < AvailableCameras.Count; i++)
                    {
                        // Each camera gets one paragraph holding its icon and a number run,
                        // followed by a centered status paragraph.
                        paragraph.Margin = new Thickness(0, 0, 0, 0);

                        cameraImages[i] = new System.Windows.Controls.Image();
                        cameraImages[i].Source = new BitmapImage(new Uri("pack://application:,,,/Images/dome_camera_64_38.png"));
                        cameraImages[i].Margin = new Thickness(10, 15, 10, 3);
                        cameraImages[i].HorizontalAlignment = HorizontalAlignment.Left;
                        cameraImages[i].VerticalAlignment = VerticalAlignment.Center;
                        cameraImages[i].Stretch = Stretch.Uniform;
                        cameraImages[i].Width = 109;
                        cameraImages[i].Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, BlurRadius = 20, ShadowDepth = 5, Opacity = 0.5 };
                        InlineUIContainer container = new InlineUIContainer(cameraImages[i]);
                        container.BaselineAlignment = BaselineAlignment.Center;

                        // Each loop pass adds new paragraphBefore and paragraphAfter runs, as a
                        // run can be in one paragraph only.
                        paragraphBefore = new Run("");
                        paragraphAfter = new Run("");
                        paragraph.Inlines.Add(paragraphBefore);
                        paragraph.Inlines.Add(container);
                        paragraph.Inlines.Add(paragraphAfter);

                        // The number shown is one-based, and the selected camera's number is bold
                        // dark blue, the others normal gray.
                        cameraRun = new Run((i + 1).ToString());
                        cameraRun.Tag = "styledRun" + i.ToString();
                        cameraRun.FontSize = 18;

                        if (_cameraComboboxListindex == i)
                        {
                            cameraRun.Foreground = new SolidColorBrush(Colors.DarkBlue);
                            cameraRun.FontWeight = FontWeights.Bold;
                        }
                        else
                        {
                            cameraRun.Foreground = new SolidColorBrush(Colors.DarkGray);
                            cameraRun.FontWeight = FontWeights.Normal;
                        }
                        paragraph.Inlines.Add(cameraRun);

                        // The icon paragraph goes into the document before the status paragraph,
                        // so each camera's status line appears below its icon.
                        CamerasRichTextBox.Document.Blocks.Add(paragraph);


                        paragraph = new Paragraph();
                        paragraph.TextAlignment = TextAlignment.Center;
                        paragraph.Margin = new Thickness(0, 0, 10, 0);

                        // Read a frame from the camera
                        using (var frame = new Emgu.CV.Mat())
                        {
                            if (frame != null)
                            {
                                // The frame is read through the slot map, so camera position i
                                // reads the device found at index _availableCamera2CaptureID[i].
                                if (videoCaptures[_availableCamera2CaptureID[i]] != null)
                                {
                                    if (videoCaptures[_availableCamera2CaptureID[i]].IsOpened)
                                    {
                                        videoCaptures[_availableCamera2CaptureID[i]].Read(frame);
                                        // If no frame is read, the camera gets no status line and
                                        // no name in cameraNames. The paragraph made here then
                                        // carries over and holds the next camera's icon.
                                        if (!frame.IsEmpty)
                                        {
                                            // Check the average pixel value
                                            var mean = Emgu.CV.CvInvoke.Mean(frame);

                                            // A covered lens is assumed when all three channel
                                            // means are within 5 of 127, which is a flat mid gray,
                                            // or all below 10, which is black.
                                            bool isLensCap = Math.Abs(mean.V0 - 127) < 5 && Math.Abs(mean.V1 - 127) < 5 && Math.Abs(mean.V2 - 127) < 5;
                                            if (!isLensCap)
                                            {
                                                // Check for black screen; check if all 3 channels are near zero (full black)
                                                isLensCap = (mean.V0 < 10 && mean.V1 < 10 && mean.V2 < 10);
                                            }

                                            // Convert to grayscale and count the non-black pixels
                                            double noiseLevelPre = -1;
                                            using (var gray = new Emgu.CV.Mat())
                                            {
                                                Emgu.CV.CvInvoke.CvtColor(frame, gray, ColorConversion.Bgr2Gray);
                                                // noiseLevelPre is the count of non-zero gray
                                                // pixels. Zero means the frame is fully black.
                                                noiseLevelPre = Emgu.CV.CvInvoke.CountNonZero(gray);
                                            };

                                            double noiseLevelStd = 0;
                                            bool noise = false;
                                            if (noiseLevelPre != 0)
                                            {
                                                using (var stdDevMat = new Emgu.CV.Mat())
                                                {
                                                    using (var meanMat = new Emgu.CV.Mat())
                                                    {
                                                        // MeanStdDev gives one standard deviation per
                                                        // channel. The loop below adds them up.
                                                        Emgu.CV.CvInvoke.MeanStdDev(frame, meanMat, stdDevMat, null);

                                                        var stdDevData = (double[,])stdDevMat.GetData(true);
                                                        try
                                                        {
                                                            for (int y = 0; y < stdDevData.GetLength(0); y++)
                                                            {
                                                                for (int x = 0; x < stdDevData.GetLength(1); x++)
                                                                {
                                                                    noiseLevelStd += stdDevData[y, x];
                                                                }
                                                            }
                                                        }
                                                        catch (Exception) { };
                                                        // A summed deviation below 15 marks a flat picture.
                                                        // For example, deviations of 4, 5 and 3 add to 12
                                                        // and flag the camera.
                                                        noise = (noiseLevelStd < 15);
                                                    }
                                                };
                                            }

                                            string cameraName;

                                            // The checks run in order: all black, then flat, then
                                            // lens cap. Any of them marks the camera as not
                                            // available in red, else it is marked available in
                                            // black.
                                            if (noiseLevelPre == 0)
                                            {
                                                cameraName = $"Camera {i + 1}";
                                                cameraRun = new Run($"Camera {i + 1} niet beschikbaar");
                                                cameraRun.FontSize = 11;
                                                cameraRun.Tag = "styledRunWarning" + i.ToString();
                                                cameraRun.Foreground = new SolidColorBrush(Colors.Red);
                                            }
                                            else if (noise)
                                            {
                                                cameraName = $"Camera {i + 1}";
                                                cameraRun = new Run($"Camera {i + 1} niet beschikbaar");
                                                cameraRun.FontSize = 11;
                                                cameraRun.Tag = "styledRunWarning" + i.ToString();
                                                cameraRun.Foreground = new SolidColorBrush(Colors.Red);
                                            }
                                            else if (isLensCap)
                                            {
                                                cameraName = $"Camera {i + 1}";
                                                cameraRun = new Run($"Camera {i + 1} niet beschikbaar");
                                                cameraRun.FontSize = 11;
                                                cameraRun.Tag = "styledRunWarning" + i.ToString();
                                                cameraRun.Foreground = new SolidColorBrush(Colors.Red);
                                            }
                                            else
                                            {
                                                // The combobox name is the same "Camera n" in every
                                                // case. Only the status run shows whether the camera
                                                // works.
                                                cameraName = $"Camera {i + 1}";
                                                cameraRun = new Run($"Camera {i + 1} beschikbaar");
                                                cameraRun.FontSize = 11;
                                                cameraRun.Tag = "styledRunWarning" + i.ToString();
                                                cameraRun.Foreground = new SolidColorBrush(Colors.Black);
                                            }

                                            paragraph.Inlines.Add(cameraRun);
                                            CamerasRichTextBox.Document.Blocks.Add(paragraph);
                                            // A fresh paragraph is made only when another camera
                                            // follows. The last status paragraph stays the current
                                            // one, and it already has a parent.
                                            if (i + 1 < AvailableCameras.Count)
                                                paragraph = new Paragraph();

                                            cameraNames.Add(cameraName);
                                        }
                                    }
                                }
                            }
                        };
                    }

                    // The last camera's status paragraph is already in the document when it
                    // gave a frame.
                    if (paragraph.Parent == null)
                        CamerasRichTextBox.Document.Blocks.Add(paragraph);

                    // Captions are loaded only when the reader exists and at least one camera gave
                    // a frame. Otherwise the combobox keeps no items source.
                    if (_qrReader?.CameraCaptions != null && cameraNames.Count > 0)
                    {
                        _qrReader.LoadCaptions(cameraNames);
                        CameraCombobox.ItemsSource = _qrReader.CameraCaptions;
                    }

                    // The box stays hidden while the combobox selection is set, and both are shown
                    // together at the end.
                    CamerasRichTextBox.Visibility = Visibility.Hidden;
                    CamerasRichTextBox.IsEnabled = true;
                    CamerasRichTextBox.ScrollToHome();

                    // The saved selection is clamped to the item count. For example, with 2 items
                    // and a saved index of 3 it becomes 1.
                    int cameraCount = CameraCombobox.Items.Count;
                    if (cameraCount <= _cameraComboboxListindex)
                    {
                        if (_cameraComboboxListindex > 0)
                            _cameraComboboxListindex = cameraCount - 1;
                        else
                            _cameraComboboxListindex = 0;
                    }
                    CameraCombobox.SelectedIndex = _cameraComboboxListindex;

                    CamerasRichTextBox.Visibility = Visibility.Visible;
                    CameraCombobox.Visibility = Visibility.Visible;
                    CameraLabel.Visibility = Visibility.Visible;
                    SliderStackPanel.Visibility = Visibility.Visible;
                }
                else
                {
                    // When no camera opened, the camera label is hidden and the combobox is turned
                    // off.
                    AvailableCameras = null;
                    CameraLabel.Visibility = Visibility.Hidden;
                    CameraCombobox.IsEnabled = false;
                    AvailableCameras = null;
                }
            }
            catch (Exception ex)
            {
                SafeLog("GetAllCameras 2: " + ex.Message);
                // Any error in the scan is shown on the camera label itself, and the camera list
                // is cleared.
                CameraLabel.Content = "Fout: " + ex.Message;
                CameraLabel.Visibility = Visibility.Visible;
                CameraCombobox.IsEnabled = false;
                AvailableCameras = null;
            }
        }

        /// <summary>
        /// Prepares the initial screen for being presented
        /// </summary>
        private async void InitializeAsync()
        {
            try
            {
                // These flags are cleared while the screen is rebuilt, before scanning is started
                // again at the end.
                _noRecurrency = true;
                _isScanningEnabled = false;

                StatusText.Text = string.Empty;

                resizeDelayTimer.Stop();
                // The handler is removed before it is added, so repeated calls never attach it
                // twice. The timer stays stopped with a 300 ms interval.
                resizeDelayTimer.Tick -= ResizeDelayTimerTick;
                resizeDelayTimer.Tick += ResizeDelayTimerTick;
                resizeDelayTimer.Interval = TimeSpan.FromMilliseconds(300);
                resizeDelayTimer.Stop();

                resizeCompletionTimeout.Stop();
                // The completion timeout handler is detached here and attached again only after
                // the screen is prepared.
                resizeCompletionTimeout.Tick -= ResizeCompletionTimeoutTick;

                _isRefreshing = true;
                // The desktop grid starts at opacity 0, so the fade-in storyboard starts from
                // invisible.
                GridDesktop.Opacity = 0;
                GridDesktop.Visibility = Visibility.Visible;
                QRCodeScannedImage.Visibility = Visibility.Collapsed;
                ResultDockPanel.Visibility = Visibility.Visible;

                DeskTopImage.Source = null;

                StatusText.Text = string.Format(LanguageResourcesBase.ScanStarted, " - 1 / 5");
                StatusText.Visibility = Visibility.Visible;
                StatusText.Foreground = new SolidColorBrush(Colors.Black);
                StatusText.UpdateLayout();

                await Task.Delay(1000);   // prevents the dispatcher to freeze

                // The view model takes the image size before the empty screen picture is fetched.
                _imageVM.ImageWidth = DeskTopImage.Width;
                _imageVM.ImageHeight = DeskTopImage.Height;

                // Check if the cancellation token has not been initialized yet
                if (_scanQRCodeCancellation == null)
                {
                    // If the cancellation token is not initialized, create a new one
                    _scanQRCodeCancellation = new CancellationTokenSource();
                }
                else
                {
                    // If the cancellation token is already initialized, cancel and dispose it
                    _scanQRCodeCancellation.Cancel();
                    _scanQRCodeCancellation.Dispose();

                    // Create a new cancellation token after disposing the existing one
                    _scanQRCodeCancellation = new CancellationTokenSource();
                }

                // Retrieve the cancellation token from the cancellation token source
                CancellationToken cancellationToken = _scanQRCodeCancellation.Token;

                // The empty screen picture is fetched with the new token, so a later restart can
                // cancel it.
                await GetScreenPictureEmpty(cancellationToken);
                PlaceholderImage.Visibility = Visibility.Visible;

                GridDesktop.Margin = new Thickness(0, 0, 0, 0);
                GridDesktop.Visibility = Visibility.Visible;
                DeskTopImage.Visibility = Visibility.Collapsed;
                GridDesktop.Opacity = 0;

                PlaceholderImage.Visibility = Visibility.Visible;
                PlaceholderImage.Source = new BitmapImage(new Uri("pack://application:,,,/images/dome_camera_512.png", UriKind.RelativeOrAbsolute));
                var fadeInStoryboard = (Storyboard)FindResource("FadeInDesktop");
                // The handler removes itself, so handlers do not pile up on the shared storyboard.
                EventHandler fadedIn = null;
                fadedIn = (s, e) =>
                {
                    fadeInStoryboard.Completed -= fadedIn;
                    GridDesktop.Visibility = Visibility.Visible;
                    GridDesktop.Opacity = 1.0;
                };
                fadeInStoryboard.Completed += fadedIn;
                fadeInStoryboard.Begin();

                StatusText.Text = string.Format(LanguageResourcesBase.ScanStarted, " - 2 / 5");

                // The welcome text uses the override name if set, else the list of available
                // practices, else the default practice text.
                ResultWelcomeText.Text = !string.IsNullOrEmpty(_overRulePracticeName) ? _overRulePracticeName :
                    (!string.IsNullOrEmpty(_practicesAvailable) ? string.Format(LanguageResourcesBase.Welcome_In, _practicesAvailable) :
                        string.Format(LanguageResourcesBase.Welcome_In, LanguageResourcesBase.Welcome_In_Practice));
                ResultWelcomeText.Visibility = Visibility.Visible;
                ResultWelcomeText.UpdateLayout();

                PatientImage.Visibility = Visibility.Hidden;
                StatusDockPanel.Visibility = Visibility.Visible;

                resizeCompletionTimeout.Tick += ResizeCompletionTimeoutTick;
                // The timeout gets a 10 second interval, but it is not started here.
                resizeCompletionTimeout.Interval = TimeSpan.FromSeconds(10);
                await Task.Delay(1000);
                await ShowWaitingProgressBar();
                // The scan is awaited, so the progress text is cleared only after
                // ScanVideoOpQRCode returns.
                await ScanVideoOpQRCode();

                StatusText.UpdateLayout();
                ProgressPercentageText.Text = "";
            }
            catch (Exception ex)
            {
                // Errors during start-up are only logged, and the screen stays in whatever state
                // it reached.
                SafeLog("InitializeAsync: " + ex.Message);
            }
        }
    }
}
