/*
 * Records alerts in an in-memory log kept newest first and capped in length, and can also append
 * each one to a log file, show it as a tray balloon and pass it to subscribers with a ready-made
 * WPF element. Raise is the entry point: it trims the text, builds an AlertObject, shows the
 * balloon, updates the log and then calls the NotificationRaised handlers on the UI thread. The
 * file write runs on a background task that retries while the file is busy. If the write fails, a
 * GeneralError alert is raised that is not written to the file. The log buffer is shared across
 * threads and is always read and changed under _logLock.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics;
using System.Threading.Tasks;
using BELBELIO.Core.Resources.Common;
using BELBELIO.Core.Resources.Models;

namespace BELBELIO.Core.Resources.Services
{
    public class NotificationService
    {
        /// <summary>
        /// Picks the icon in CreateAlertDisplay: General and any value without its own case get the
        /// notes image.
        /// </summary>
        public enum AlertLevel { General, GeneralError, AlertError, SecurityError, SecurityWarning }

        /// <summary>
        /// Counted in characters. New entries go to the front, so trimming the end drops the oldest
        /// text, which can cut an entry partway through.
        /// </summary>
        private const int MaxLogLength = 9000;

        /// <summary>
        /// Only IOException is retried, once every FileWriteRetryDelayMs, until this much time has
        /// passed since the first attempt.
        /// </summary>
        private const int FileWriteTimeoutMs = 30000;
        private const int FileWriteRetryDelayMs = 1000;
        /// <summary>
        /// Windows may show the balloon for a time of its own choosing instead.
        /// </summary>
        private const int ToastTimeoutMs = 5000;
        /// <summary>
        /// Shared by ApplicationLogs and UpdateApplicationLog, which may run on different threads.
        /// </summary>
        private readonly StringBuilder _logBuffer = new StringBuilder();
        private readonly object _logLock = new object();
        private const string DefaultAlertTitle = "BELBELIO Alert";
        private const string ImageWarning = "Resources/Assets/Images/warning.png";
        private const string ImageGeneralError = "Resources/Assets/Images/notes_warning.png";
        private const string ImageSecurityWarning = "Resources/Assets/Images/security_warning.png";
        private const string ImageSecurityError = "Resources/Assets/Images/security.png";
        private const string ImageNote = "Resources/Assets/Images/notes.png";

        public NotificationService() { } 

        /// <summary>
        /// Shared instance. The constructor is public, so any other instance keeps its own buffer
        /// and its own handlers.
        /// </summary>
        public static NotificationService Notifications { get; } = new NotificationService();
        /// <summary>
        /// Raise calls these handlers on the UI thread when an Application exists, and waits for
        /// them to return.
        /// </summary>
        public event EventHandler<AlertEventArgs>? NotificationRaised;

        /// <summary>
        /// AlertData is not used by this class; it is carried to the handlers unchanged.
        /// </summary>
        public readonly record struct AlertObject(DateTime TimeStamp, string? Title, string AlertText, bool ShowToast, bool WriteLogFile, AlertLevel Level, object? AlertData = null);

        public class AlertEventArgs(): EventArgs
        {
            public required AlertObject AlertObject { get; init; }
            /// <summary>
            /// A new element is built for each raise, on the UI thread, because WPF elements belong
            /// to the thread that creates them.
            /// </summary>
            public required UIElement DisplayControl
            {
                get; init;
            }
        }
        public string ApplicationLogs
        {
            get
            {
                lock (_logLock)
                {
                    // Returns a copy of the buffer taken under the lock, newest entry first.
                    return _logBuffer.ToString();
                }
            }
        }
        public string LogFilePath
        {
            get
            {
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                // When the caller is not on the dispatcher thread, the path is built there, and
                // the caller blocks until it returns.
                return dispatcher?.CheckAccess() == false
                    ? dispatcher.Invoke(GetLogFilePath)
                    : GetLogFilePath();
            }
        }

        private static string GetLogFilePath()
        {
            // Gives the exe folder, then Logs, then the title with spaces replaced by underscores;
            // for example, a title "My App" gives Logs\My_App.log.
            return System.IO.Path.Combine(Utilities.exeFilePath, "Logs", Utilities.Get_Title(false).Replace(" ", "_") + ".log");
        }

        private void UpdateApplicationLog(AlertObject alert)
        {
            // The timestamp is formatted with the current culture's default DateTime format.
            var newLog = $"{alert.TimeStamp}: {alert.AlertText}\r\n";
            lock (_logLock)
            {
                _logBuffer.Insert(0, newLog);
                if (_logBuffer.Length > MaxLogLength)
                {
                    // For example, with 8990 characters buffered and a 40-character entry added,
                    // the length is 9030 and the last 30 characters are removed.
                    _logBuffer.Remove(MaxLogLength, _logBuffer.Length - MaxLogLength);
                }
            }

            if (alert.WriteLogFile)
            {
                // The path is resolved on the calling thread, and the write is not awaited, so
                // Raise returns before the file is written.
                StartBackgroundWrite(LogFilePath, newLog);
            }
        }

        private void StartBackgroundWrite(string filePath, string text)
        {
            
            // The task is discarded, so failures are reported only through Trace and a follow-up
            // alert.
            _ = Task.Run(async () =>
            {
                var result = await WriteFileAsync(filePath, text);

                if (result.Status != ResultStatus.Success)
                {
                    Trace.TraceError($"{result.Message}");
                    var dispatcher = System.Windows.Application.Current?.Dispatcher;
                    if (dispatcher != null && !dispatcher.HasShutdownStarted)
                    {
                        await dispatcher.InvokeAsync(() =>
                        {
                            // writeLogFile is false here, so a failing file does not start another
                            // write that could fail the same way.
                            Raise(result.Message, AlertLevel.GeneralError, DefaultAlertTitle, null, false, false);
                        });
                    }
                }
            });
        }


        /// <summary>
        /// Returns Invalid for bad input, Success, or Failed. The exception types caught below
        /// become Failed instead of being thrown.
        /// </summary>
        public async Task<ServiceResult<Object>> WriteFileAsync(string filePath, string text)
        {
            if (string.IsNullOrWhiteSpace(filePath) || text is null)
            {
                return new ServiceResult<Object>(ResultStatus.Invalid, null, "A log file path and text are required.");
            }
            var waitedMs = Stopwatch.StartNew();

            while (true)
            {
                try
                {
                    // A relative path is resolved against the current directory. CreateDirectory
                    // does nothing if the folder already exists.
                    var directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
                    if (directory is not null) Directory.CreateDirectory(directory);

                    await File.AppendAllTextAsync(filePath, text);
                    return new ServiceResult<Object>(ResultStatus.Success, null, $"Wrote log entry to '{filePath}'.");
                }
                catch (IOException ex)
                {
                    // The elapsed time is checked only after a failure. For example, an attempt
                    // failing at 29.5 s waits 1 s, and if the retry at 30.5 s fails, Failed is
                    // returned.
                    if (waitedMs.ElapsedMilliseconds >= FileWriteTimeoutMs)
                    {
                        return new ServiceResult<Object>(ResultStatus.Failed, null, $"Could not write log '{filePath}': {ex.Message}");
                    }

                    await Task.Delay(FileWriteRetryDelayMs);
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
                {
                    // These errors are not expected to clear up if retried, so they fail at once.
                    return new ServiceResult<Object>(ResultStatus.Failed, null, $"Could not write log '{filePath}': {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Builds a horizontal row with a 20x20 level icon and then wrapping text, with the
        /// timestamp as tooltip. It must run on the UI thread.
        /// </summary>
        private static UIElement CreateAlertDisplay(AlertObject alert)
        {
            var textBlock = new TextBlock
            {
                Background = Brushes.Transparent,
                Text = alert.AlertText,
                Margin = new Thickness(2),
                TextWrapping = TextWrapping.Wrap
            };

            Image alertImage = new()
            {
                Height = 20,
                Width = 20,
                Source = alert.Level switch
                {
                    AlertLevel.GeneralError => Utilities.getResourceImage(ImageGeneralError, ""),
                    AlertLevel.AlertError => Utilities.getResourceImage(ImageWarning, ""),
                    AlertLevel.SecurityWarning => Utilities.getResourceImage(ImageSecurityWarning, ""),
                    AlertLevel.SecurityError => Utilities.getResourceImage(ImageSecurityError, ""), 
                    _ => Utilities.getResourceImage(ImageNote, "")
                }
            };
            var stackPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(2),
                ToolTip = alert.TimeStamp.ToString()
            };

            stackPanel.Children.Add(alertImage);
            stackPanel.Children.Add(textBlock);

            return stackPanel;
        }
        /// <summary>
        /// Shows the alert in a balloon tip from a tray icon that is removed again once the balloon
        /// is closed or clicked. Like the handlers in Raise, it is built on the UI thread when
        /// there is one. ShowBalloonTip refuses empty text, so an alert with none shows nothing.
        /// </summary>
        private static void ShowWindowsToast(AlertObject alert)
        {
            if (string.IsNullOrEmpty(alert.AlertText)) return;

            InvokeOnUiThread(() =>
            {
                var notifyIcon = new System.Windows.Forms.NotifyIcon
                {
                    Icon = System.Drawing.SystemIcons.Information,
                    Visible = true
                };
                notifyIcon.BalloonTipClosed += (_, _) => notifyIcon.Dispose();
                notifyIcon.BalloonTipClicked += (_, _) => notifyIcon.Dispose();
                // A null title is shown as empty. ToolTipIcon.None leaves the balloon without its
                // own icon.
                notifyIcon.ShowBalloonTip(ToastTimeoutMs, alert.Title ?? string.Empty, alert.AlertText, System.Windows.Forms.ToolTipIcon.None);
            });
        }

        /// <summary>
        /// The caller blocks until the action finishes on the UI thread. With no Application, the
        /// action runs on the caller's thread.
        /// </summary>
        private static void InvokeOnUiThread(Action action)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Null text returns Invalid. Text is trimmed before it is logged. The in-memory log is
        /// updated before handlers run, so a Failed result from a throwing handler still leaves the
        /// entry logged. An assertion (a failure that should not happen) is raised as AlertError.
        /// </summary>
        public ServiceResult<AlertObject?> Raise(string text, AlertLevel level = AlertLevel.General, string title = "BELBELIO Alert", object? data = null, bool showToast = false, bool writeLogFile = true, bool isAssertion = false)
        {
            if (text is null) return new ServiceResult<AlertObject?>(ResultStatus.Invalid, null, "Notification text is required.");
            if (isAssertion) level = AlertLevel.AlertError;

            try
            {
                text = text.Trim();
                
                var alert = new AlertObject(DateTime.Now, title, text, showToast, writeLogFile, level, data);

                // The balloon is built before the log is updated, and on a UI thread this call
                // blocks until it is shown.
                if (showToast) ShowWindowsToast(alert);
                UpdateApplicationLog(alert);
                

                // Copying the delegate to a local keeps the null check and the call on the same
                // set of handlers, even if one unsubscribes in between.
                if (NotificationRaised is { } handlers)
                {
                    InvokeOnUiThread(() =>
                    {
                        UIElement displayControl = CreateAlertDisplay(alert);
                        handlers(this, new AlertEventArgs { AlertObject = alert, DisplayControl = displayControl });
                    });
                }

                // Reports Success before the file write is known to have worked; its outcome
                // arrives later, if at all, as a separate alert.
                var message = writeLogFile ? "Notification raised; file logging is running in the background." : "Notification raised without file logging.";
                return new ServiceResult<AlertObject?>(ResultStatus.Success, alert, message);
            }
            catch (Exception ex)
            {
                // Catches exceptions from the balloon, the log, the display element or any
                // handler. An exception after UpdateApplicationLog leaves the entry logged.
                var message = $"Failed to raise notification: {ex.Message}";
                Trace.TraceError(message);
                return new ServiceResult<AlertObject?>(ResultStatus.Failed, null, message);
            }
        }

    }
}
