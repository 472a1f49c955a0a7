/*
 * Shows a modeless progress window while an import operation runs synchronously on the window's
 * own thread, and acts as that operation's progress reporter. Every label update is queued with
 * Dispatcher.BeginInvoke. The queued updates run only when RefreshUI pumps messages, which happens
 * at most once per second unless forced, or after the operation returns. A one-second timer
 * refreshes the elapsed time. The Cancel button sets a flag that the operation polls, and after
 * completion the same button closes the window.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Brimeto.Valnotec.SolreLioToRevit.Domain;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Domain.Model;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Localization;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Theme;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation
{
    public partial class ProgressDialog : Window, IProgressReporter
    {
        /// <summary>
        /// Guards only _isCancelled, which the click handler writes and IsCancelled reads.
        /// </summary>
        private readonly Object _lockObject = new object();

        private bool _isCancelled;
        private bool _isCompleted;
        /// <summary>
        /// Defaults to 100 so that the count reads as a percent before SetTotal is called.
        /// </summary>
        private int _total = 100;
        private int _count;

        private DateTime _startTime;
        /// <summary>
        /// Unix milliseconds of the last message pump. It starts at 0, so the first RefreshUI call
        /// always pumps.
        /// </summary>
        private long _lastRefreshTimestamp;
        private DispatcherTimer _elapsedTimer;

        public ProgressDialog()
        {
            WpfCulture.Apply(this);
            InitializeComponent();
            WpfTheme.Apply(this);
            _startTime = DateTime.Now;
            
            PercentageText.Text = FormatPercentage(Progress);
        }

        private static string FormatPercentage(int percent)
        {
            // The value is passed as a fraction, so 37 becomes 0.37, to suit the percent format
            // P0.
            return UiFormat.Number(percent / 100.0, "P0");
        }

        public bool IsCancelled
        {
            get
            {
                lock (_lockObject)
                {
                    return _isCancelled;
                }
            }
        }
        
        public int Total
        {
            get { return _total; }
            set
            {
                _total = value;
                // Zero or negative totals are stored as 1, so Progress never divides by zero.
                if (_total <= 0) _total = 1;
            }
        }

        public int Count
        {
            get { return _count; }
        }
        
        public int Progress
        {
            // Integer percent that is truncated and not clamped. Example: 37 of 120 gives 3700 /
            // 120 = 30.
            get { return _count * 100 / _total; }
        }

        public void SetTitleText(string title)
        {
            // Sets the label directly and not through the dispatcher, so this must be called on
            // the window's thread.
            FileNameText.Text = title;
        }

        public void SetImportTotals(int objectCount, int planeCount)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                ObjectsPill.Text = UiStrings.ProgressStatObjects(objectCount);
                PlanesPill.Text = UiStrings.ProgressStatPlanes(planeCount);
            }));
        }
        
        private void UpdateElapsedTimeDisplay()
        {
            var elapsed = DateTime.Now - _startTime;
            var elapsedText = UiFormat.Elapsed(elapsed);
            // Update UI on the dispatcher thread
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                ElapsedTimeText.Text = elapsedText;
            }));
        }

        /// <summary>
        /// Pumps only when more than 1000 ms have passed since the last pump, unless force is true.
        /// Example: last pump 5000, now 5800, nothing happens. At 6001, the elapsed time is updated
        /// and messages are pumped.
        /// </summary>
        private void RefreshUI(bool force = false)
        {
            long currentTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            if (_lastRefreshTimestamp + 1000 < currentTimestamp || force)
            {
                UpdateElapsedTimeDisplay();
                // Processes pending window messages on this thread. This lets queued label
                // updates, timer ticks and the Cancel click run while the operation is still busy.
                System.Windows.Forms.Application.DoEvents();
                _lastRefreshTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
        }

        public void SetProgressMessage(string message, bool forceUpdate = false)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                NowProcessingText.Text = message;
            }));
            
            RefreshUI(forceUpdate);
        }

        internal void SetCompleted(Status result = Status.Succeeded)
        {
            // The completed flag and the timer stop are set inside the queued action, so they take
            // effect only when the dispatcher runs it. The forced refresh below makes that happen
            // right away.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                MainProgressBar.Value = 100;
                PercentageText.Text = FormatPercentage(100);
                NowProcessingText.Text = result == Status.Succeeded
                    ? UiStrings.ProgressImportCompleted
                    : UiStrings.ProgressImportCompletedWithErrors;
                CancelButton.Content = UiStrings.CommonClose;
                _isCompleted = true;
                
                if (_elapsedTimer != null)
                {
                    _elapsedTimer.Stop();
                }
            }));
            
            RefreshUI(true);
        }

        /// <summary>
        /// The start time is reset here so the elapsed time counts from showing the window, not
        /// from construction. Show is modeless and returns at once, and the operation then runs on
        /// this same thread.
        /// </summary>
        public Status ShowWithOperation(Func<IProgressReporter, Status> operation)
        {
            _startTime = DateTime.Now;
            UpdateElapsedTimeDisplay();
            Show();
            
            // The timer runs on the window's dispatcher at Send priority, so it ticks whenever
            // messages are pumped.
            _elapsedTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Send, (_, _) => UpdateElapsedTimeDisplay(), Dispatcher);
            _elapsedTimer.Start();

            Status result = Status.Succeeded;
            try
            {
                result = operation(this);
                
                // Completion is skipped when the user cancelled or the operation reported
                // Cancelled, so the window keeps its cancelling state.
                if (!IsCancelled && result != Status.Cancelled)
                {
                    SetCompleted(result);
                }
            }
            catch (Exception ex)
            {
                // The exception text is shown with a forced refresh, then the window switches to
                // the completed-with-errors state.
                SetProgressMessage(UiStrings.CommonMessageWithDetails(UiStrings.ProgressImportFailed, ex.Message), true);
                SetCompleted(Status.ErrorOccurred);
            }
            
            // Cancellation takes precedence over the status the operation returned.
            return IsCancelled ? Status.Cancelled : result;
        }

        /// <summary>
        /// Before completion, sets the cancel flag, shows the cancelling text and disables the
        /// button against repeat clicks. After completion, the button reads Close and closes the
        /// window.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            lock (_lockObject)
            {
                _isCancelled = true;
            }
            
            if (_isCompleted)
            {
                Close();
            }
            else
            {
                NowProcessingText.Text = UiStrings.ProgressCancelling;
                CancelButton.IsEnabled = false;
            }
        }
        
        protected override void OnClosed(EventArgs e)
        {
            if (_elapsedTimer != null)
            {
                _elapsedTimer.Stop();
            }
            base.OnClosed(e);
        }
        
        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        private static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        const int MF_BYCOMMAND = 0;
        const int MF_GRAYED = 0x00000001;
        const int MF_DISABLED = 0x00000002;
        const int SC_CLOSE = 0xF060;

        /// <summary>
        /// Greys out and disables the Close command in the window's system menu, which also
        /// disables the title-bar close button. The dialog can then only be closed through its own
        /// button.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            IntPtr hWnd = new WindowInteropHelper(this).Handle;
            IntPtr hMenu = GetSystemMenu(hWnd, false);

            if (hMenu != IntPtr.Zero)
            {
                EnableMenuItem(hMenu, SC_CLOSE, MF_BYCOMMAND | MF_GRAYED | MF_DISABLED);
            }
        }
        
        public void IncrementProgress(int incrementer = 1)
        {
            _count += incrementer;
            // The increment is applied to the current count, and the result is passed to
            // SetProgress to update the display.
            SetProgress(_count);
        }
        
        public void SetProgress(int value)
        {
            // The count is written at once on the calling thread, while the queued action reads
            // _count and Progress when it runs, so it shows the values current at that time.
            _count = value;
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                // Only the bar is clamped. For example, 130 of 100 fills the bar to 100, while the
                // percentage text shows 130%.
                MainProgressBar.Value = Math.Max(0, Math.Min(100, Progress));
                PercentageText.Text = FormatPercentage(Progress);
                EntitiesText.Text = UiStrings.ProgressEntitiesProgress(_count, _total);
            }));
            RefreshUI(false);
        }
        
        public void SetTotal(int total)
        {
            // Goes through the Total setter so the clamp to at least 1 applies.
            Total = total;
        }
    }
}
