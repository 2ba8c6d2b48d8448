/*
 * Shows a message with a countdown and resolves to a PopupWithTimeoutStatus once the countdown
 * ends, the user clicks Retry or a confirmed Cancel, the window closes, or the caller's token is
 * cancelled. DelayAsync stores a TaskCompletionSource, sets Timeout and starts a background loop
 * that subtracts one second from Timeout each second on the UI context. The click handlers and the
 * window's Closing handler complete that same source. Every path uses TrySetResult, so whichever
 * outcome comes first wins.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PellaTia;
using SharedGui.CustomControls;
using static vim.AppOp.AsyncUtil;
using vim.Rpc.ServiceDialogs;

namespace SharedGui.Controls
{
    public partial class MessageWithTimeOutControl : UserControl
    {
        public static readonly DependencyProperty TimeoutProperty = DependencyProperty.Register(nameof(Timeout), typeof(TimeSpan), typeof(MessageWithTimeOutControl), new PropertyMetadata(TimeSpan.Zero));
        public static readonly DependencyProperty MinutesProperty = DependencyProperty.Register(nameof(Minutes), typeof(int), typeof(MessageWithTimeOutControl), new PropertyMetadata(0));
        public static readonly DependencyProperty SecondsProperty = DependencyProperty.Register(nameof(Seconds), typeof(int), typeof(MessageWithTimeOutControl), new PropertyMetadata(0));
        public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(nameof(Message), typeof(string), typeof(MessageWithTimeOutControl), new PropertyMetadata(null));
        public static readonly DependencyProperty ConfirmMessageProperty = DependencyProperty.Register(nameof(ConfirmMessage), typeof(string), typeof(MessageWithTimeOutControl), new PropertyMetadata(null));

        /// <summary>
        /// Current pending result; each DelayAsync call replaces it, so buttons and window closing
        /// act only on the latest call.
        /// </summary>
        private TaskCompletionSource<PopupWithTimeoutStatus> _completionSource;

        public MessageWithTimeOutControl()
        {
            InitializeComponent();

            Loaded += OnLoaded;
        }

        #region Methods
        public void OnLoaded(object sender, RoutedEventArgs e)
        {
            var window = System.Windows.Window.GetWindow(this);

            // Closing the window while a result is still pending counts as Retry.
            window.Closing += (_, _) =>
            {
                if (_completionSource is {Task.IsCompleted: false})
                {
                    _completionSource.TrySetResult(PopupWithTimeoutStatus.Retry);
                }
            };
        }

        public Task<PopupWithTimeoutStatus> DelayAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            var completionSource = new TaskCompletionSource<PopupWithTimeoutStatus>();
            _completionSource = completionSource;

            Timeout = timeout;

            cancellationToken.Register(() => _completionSource.TrySetResult(PopupWithTimeoutStatus.Cancelled));

            _ = Task.Run(async () =>
            {
                // Loops while Timeout is above zero; e.g. a 3 second timeout gives three
                // one-second waits, each followed by a one-second decrement, and then the Timeout
                // result.
                while (await ShouldStopAsync())
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);

                    // Stops without further decrements once a click, a window closing or a
                    // cancellation has already set the result.
                    if (completionSource.Task.IsCompleted)
                    {
                        return;
                    }

                    await AddSecondsAsync(-1);
                }

                completionSource.TrySetResult(PopupWithTimeoutStatus.Timeout);
            }, cancellationToken);

            return _completionSource.Task;
        }

        /// <summary>
        /// Returns true while Timeout is above zero, which keeps the loop running;
        /// SynchronizationContextUI is awaited first since a dependency property may only be read
        /// on the thread that owns the control.
        /// </summary>
        private async Task<bool> ShouldStopAsync()
        {
            await SynchronizationContextUI;

            return Timeout > TimeSpan.Zero;
        }

        private async Task AddSecondsAsync(int seconds)
        {
            await SynchronizationContextUI;

            Timeout += TimeSpan.FromSeconds(seconds);
        }
        #endregion

        #region Events

        private void Retry_OnClick(object sender, RoutedEventArgs e)
        {
            _completionSource?.TrySetResult(PopupWithTimeoutStatus.Retry);
        }

        private void Cancel_OnClick(object sender, RoutedEventArgs e)
        {
            // Cancel needs confirmation; if the user declines, no result is set and the countdown
            // continues.
            if (!ConfirmCancel())
            {
                return;
            }

            _completionSource?.TrySetResult(PopupWithTimeoutStatus.Cancel);
        }

        private bool ConfirmCancel()
        {
            // Hides this control's window while the confirm dialog is modal and shows it again
            // afterwards.
            var window = System.Windows.Window.GetWindow(this);

            window?.Hide();

            var modal = new ModalDialog(null, null)
            {
                Icon = window?.Icon,
                Title = PellaTia.Resources.Scheduler_PopupWithTimeout_CancelTask,
                InnerContent = ConfirmMessage,
                ProceedButtonContent = PellaTia.Resources.Scheduler_PopupWithTimeout_CancelTask,
                CancelButtonContent = PellaTia.Resources.Scheduler_PopupWithTimeout_KeepTask,
                ButtonsType = ModalDialogButtons.ConfirmAction
            };

            // Closing the dialog without a choice yields null, which counts as not confirmed.
            var result = modal.ShowDialog() ?? false;

            window?.Show();

            return result;
        }
        #endregion

        #region Properties
        public TimeSpan Timeout
        {
            get => (TimeSpan) GetValue(TimeoutProperty);
            set => SetValue(TimeoutProperty, value);
        }

        public int Minutes => (int) GetValue(MinutesProperty);
        public int Seconds => (int) GetValue(SecondsProperty);

        public string Message
        {
            get => (string) GetValue(MessageProperty);
            set => SetValue(MessageProperty, value);
        }

        public string ConfirmMessage
        {
            get => (string) GetValue(ConfirmMessageProperty);
            set => SetValue(ConfirmMessageProperty, value);
        }
        #endregion
    }
}
