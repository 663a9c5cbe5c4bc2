/*
 * Collects application notifications. Raise trims the text, builds an AlertObject stamped with
 * local time, prepends a line to an in-memory log capped at 9000 characters, can append the same
 * line to a log file, builds a small icon-and-text WPF panel, and hands both to NotificationRaised
 * subscribers. File appends are not awaited and retry once a second until they succeed or more
 * than 30 seconds pass, after which the last error is itself raised without file logging.
 * Notifications is the shared instance the rest of the program calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BELBELIO.Core.Resources.Common;

namespace BELBELIO.Core.Resources.Services
{
    public class NotificationService
    {
        #region Constants
        /// <summary>
        /// The cap counts characters in _logBuffer, not entries, and the oldest text is cut once it
        /// is exceeded.
        /// </summary>
        private const int MaxLogLength = 9000;
        private const int FileWriteTimeoutMs = 30000;
        private const int FileWriteRetryDelayMs = 1000;
        private const string DefaultAlertTitle = "BELBELIO Alert";
        private const string ImageWarning = "Resources/Assets/Images/warning.png";
        private const string ImageGeneralError = "Resources/Assets/Images/notes_warning.png";
        private const string ImageSecurityWarning = "Resources/Assets/Images/security_warning.png";
        private const string ImageSecurityError = "Resources/Assets/Images/security.png";
        private const string ImageNote = "Resources/Assets/Images/notes.png";
        #endregion

        #region Events
        /// <summary>
        /// Raised after the log is updated, along with a display control built for the alert, and
        /// with no subscriber the alert still reaches the logs.
        /// </summary>
        public event EventHandler<AlertEventArgs>? NotificationRaised;
        /// <summary>Arguments for notification raised event.</summary>
        public class AlertEventArgs : EventArgs
        {
            public required AlertObject AlertObject { get; init; }
            public required UIElement? DisplayControl { get; init; }
        }
        #endregion

        #region Properties
        private readonly StringBuilder _logBuffer = new();
        public string ApplicationLogs => _logBuffer.ToString();
        /// <summary>
        /// Recomputed on each read from the executable's folder, a Logs subfolder, and the title
        /// with spaces turned into underscores plus ".log".
        /// </summary>
        public string LogFilePath => Path.Combine(Utilities.exeFilePath, "Logs", Utilities.Get_Title(false).Replace(" ", "_") + ".log");
        /// <summary>Defines the notification type.</summary>
        public enum AlertLevel
        {
            General,
            GeneralError,
            AlertError,
            SecurityError,
            SecurityWarning
        }

        /// <summary>
        /// As a readonly record struct, two alerts with equal fields compare equal.
        /// </summary>
        public readonly record struct AlertObject(DateTime TimeStamp, string Title, string AlertText, bool ShowToast, bool WriteLogFile, AlertLevel Level, object? AlertData = null);
        #endregion

        #region Init / Setup
        /// <summary>
        /// The constructor is public, so any other instance keeps its own buffer and subscribers
        /// apart from this shared one.
        /// </summary>
        public static NotificationService Notifications { get; } = new NotificationService();
        public NotificationService() { }
        #endregion

        #region Logging

        private void UpdateApplicationLog(AlertObject alert)
        {
            var newEntry = $"{alert.TimeStamp}: {alert.AlertText}\r\n";
            // Newest entries go first, so ApplicationLogs reads from latest to oldest.
            _logBuffer.Insert(0, newEntry);
            // Example: a 8990-character buffer plus a 30-character entry gives 9020, so the last
            // 20 characters, from the oldest entry, are removed, which can leave that entry cut
            // partway.
            if (_logBuffer.Length > MaxLogLength)
                _logBuffer.Remove(MaxLogLength, _logBuffer.Length - MaxLogLength);
            
            if (alert.WriteLogFile)
            {
                // Not awaited, so Raise returns before the file is written and any retries run in
                // the background.
                _ = WriteFileAsync(LogFilePath, newEntry);
            }
           
        }

        public async Task WriteFileAsync(string filePath, string text)
        {
            await WriteFileAsync_Internal(filePath, text);
        }

        private async Task WriteFileAsync_Internal(string filePath, string text)
        {
            var fileInfo = new FileInfo(filePath);
            // The folder, with any missing parents, is created before the first append.
            string dirPath = fileInfo.DirectoryName ?? "";
            
            // Check if directory exists
            if (!Directory.Exists(dirPath))
                Directory.CreateDirectory(dirPath);
            
            var stopwatch = Stopwatch.StartNew();
            string lastException = "";
            bool written;
            
            // A failed append is retried after FileWriteRetryDelayMs, and a successful one ends
            // the loop.
            do
            {
                try
                {
                    File.AppendAllText(filePath, text);
                    written = true;
                }
                catch (Exception ex)
                {
                    written = false;
                    lastException = ex.Message;
                }
                
                // If it takes too long, then show error
                if (stopwatch.ElapsedMilliseconds > FileWriteTimeoutMs)
                {
                    // Passing writeLogFile false keeps this error from starting another file write
                    // to the same path that just kept failing.
                    Raise(lastException, AlertLevel.GeneralError, writeLogFile: false);
                    stopwatch.Stop();
                    break;
                }
                
                if (!written)
                    await Task.Delay(FileWriteRetryDelayMs);
                
            } while (!written);
        }

        #endregion

        #region Events and Callbacks
        private static UIElement CreateAlertDisplay(AlertObject alert)
        {
            // GeneralError, AlertError and the two security levels each get their own icon, while
            // General and any other value fall to the note image.
            Image image = new() { Height = 20, Width = 20, Source = alert.Level switch {
                AlertLevel.GeneralError => Utilities.getResourceImage(ImageGeneralError)!,
                AlertLevel.AlertError => Utilities.getResourceImage(ImageWarning)!,
                AlertLevel.SecurityWarning => Utilities.getResourceImage(ImageSecurityWarning)!,
                AlertLevel.SecurityError => Utilities.getResourceImage(ImageSecurityError)!,
                _ => Utilities.getResourceImage(ImageNote)!,
                }
            };

            TextBlock message = new TextBlock()
            {
                Background = Brushes.Transparent,
                Text = alert.AlertText,
                Margin = new Thickness(2),
                TextWrapping = TextWrapping.Wrap
            };

            var Panel = new StackPanel()
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(2),
                ToolTip = alert.TimeStamp.ToString(),
                Children = { image, message }
            };

            return Panel;
        }

        private static void ShowWindowsToast(AlertObject alert)
        {
        }

        /// <summary>
        /// The title, data and showToast values travel in the AlertObject that subscribers receive.
        /// </summary>
        public void Raise(string text, AlertLevel level = AlertLevel.General, string title = DefaultAlertTitle, object? data = null, bool showToast = false, bool writeLogFile = true)
        {
            try
            {
                // A null text throws here and lands in the catch below, which appends only the
                // error message to the log file.
                text = text.Trim();
                var notificationObject = new AlertObject(DateTime.Now, title, text, showToast, writeLogFile, level, data);
                
                if (showToast)
                    ShowWindowsToast(notificationObject);
                
                UpdateApplicationLog(notificationObject);
                var displayControl = CreateAlertDisplay(notificationObject);
                // Subscribers run synchronously on the caller's thread, and an exception they
                // throw is caught below and appended to the log file instead of reaching the
                // caller.
                NotificationRaised?.Invoke(this, new AlertEventArgs { AlertObject = notificationObject, DisplayControl = displayControl });
            }
            catch (Exception ex)
            {
                // Log error via file writing
                _ = WriteFileAsync(LogFilePath, "ERROR in Raise: " + ex.Message + "\r\n");
            }
         }
        #endregion
    }
}
