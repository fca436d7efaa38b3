/*
 * Supporting types nested in MainWindow for the QR code reader: a bindable list of camera
 * captions, a wrapper around a ZXing decode Result with an error message, and a static daily file
 * logger. The logger keeps shared static state, so Initialize must run before Write for anything
 * to reach disk.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;

using ZXing;

namespace SelviNo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public class QRCodeReaderViewModel : ViewModelBase
        {
            private ObservableCollection<string> _cameraCaptions;

            public ObservableCollection<string> CameraCaptions
            {
                get { return _cameraCaptions; }
                // Assigning the same instance raises no change notice; LoadCaptions always assigns
                // a new collection, so bindings get one notice per load.
                set
                {
                    if (_cameraCaptions != value)
                    {
                        _cameraCaptions = value;
                        OnPropertyChanged(nameof(CameraCaptions));
                    }
                }
            }

            public QRCodeReaderViewModel()
            {
                _cameraCaptions = new ObservableCollection<string>();
            }

            // Method to load captions
            public void LoadCaptions(IEnumerable<string> captions)
            {
                CameraCaptions = new ObservableCollection<string>(captions);
            }
        }

        /// <summary>
        /// Success depends only on Result being non-null; ErrorMessage plays no part in it.
        /// </summary>
        public class DecodeResult
        {
            public Result Result { get; set; }
            public string ErrorMessage { get; set; }
            public bool Success => Result != null;
            public string DecodedText => Result?.Text;

            /// <summary>
            /// Unwraps to the inner Result; converting a null DecodeResult throws
            /// NullReferenceException.
            /// </summary>
            public static implicit operator Result(DecodeResult v)
            {
                return v.Result;
            }
        }

        public static class Logger
        {
            private static string _logDirectory;
            private static string _logFilePath;
            /// <summary>
            /// Only this field is read by Write; Initialize stores its argument here.
            /// </summary>
            private static bool _isProduction = true; // Set this to true or false based on environment

            /// <summary>
            /// The file name takes the local date at call time, so a process left running past
            /// midnight keeps appending to that file until Initialize runs again.
            /// </summary>
            public static void Initialize(bool isProduction)
            {
                Logger._isProduction = isProduction;
                _logDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    @"MeldaVik\Database Test\QRCodeReader Logs");
                // Ensure the directory exists
                Directory.CreateDirectory(_logDirectory);

                // Set the log file path; here using the date for uniqueness
                string logFileName = $"SelviNo_Log_{DateTime.Now:yyyy-MM-dd}.txt";
                _logFilePath = Path.Combine(_logDirectory, logFileName);
            }

            public static void Write(string message)
            {
                if (!_isProduction)
                {
                    message = "Test - " + message;
                }

                // The lookup sits outside the try, so a missing time zone throws
                // TimeZoneNotFoundException from Write; timestamps use West European time while
                // the file name uses the local clock.
                TimeZoneInfo westEuropeTimeZone = TimeZoneInfo.FindSystemTimeZoneById("W. Europe Standard Time");

                string timestamp = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, westEuropeTimeZone).ToString("yyyy-MM-dd HH:mm:ss");
                string logMessage = $"{timestamp} - {message}";

                try
                {
                    // Before Initialize the path is empty and the message is dropped; write
                    // failures are ignored.
                    if (!string.IsNullOrEmpty(_logFilePath))
                    {
                        File.AppendAllText(_logFilePath, logMessage + Environment.NewLine);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
