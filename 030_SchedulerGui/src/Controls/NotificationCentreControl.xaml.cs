/*
 * Receives notifications from a ToastNotificationService set through a dependency property and
 * sends each one either to a Windows toast or to an in-window list. When the main window is not
 * active, a Windows toast is shown unless a registry flag turns toasts off. Otherwise a
 * Notification is added to NotificationItems, unless one with the same message and level is
 * already listed. Each batch of added items starts a five-second DispatcherTimer that closes the
 * matching NotificationToast controls. A toast that becomes invisible has its Notification removed
 * from the collection, so an equal message can be added again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Scheduler.Library.Services;
using Scheduler.Proto;
using vim.AppOp;
using ralveto;
using SharedGui.CustomControls;
using SharedGui.Extensions;
using Windows.UI.Notifications;

namespace Scheduler.Gui.Controls
{
    public partial class NotificationCentreControl : UserControl
    {
        /// <summary>
        /// Notification Service Property
        /// </summary>
        public static readonly DependencyProperty ToastNotificationServiceProperty =
            DependencyProperty.Register(nameof(ToastNotificationService), typeof(ToastNotificationService), typeof(NotificationCentreControl),
                new PropertyMetadata(null, ToastNotificationServicePropertyChanged));

        /// <summary>
        /// Collection of notifications bound to UI
        /// </summary>
        public ObservableCollection<Notification> NotificationItems { get; } = new ObservableCollection<Notification>();

        /// <summary>
        /// Constructor
        /// </summary>
        public NotificationCentreControl()
        {
            InitializeComponent();
            // Subscribed here so that every addition, from any caller, schedules its own automatic
            // close.
            NotificationItems.CollectionChanged += NotificationItems_OnCollectionChanged;
        }

        /// <summary>
        /// Notification Service dependency property
        /// </summary>
        public ToastNotificationService ToastNotificationService
        {
            get => (ToastNotificationService) GetValue(ToastNotificationServiceProperty);
            set => SetValue(ToastNotificationServiceProperty, value);
        }

        /// <summary>
        /// Handle changes to <see cref="ToastNotificationService"/>
        /// They are used to attach the required event handlers
        /// </summary>
        private static void ToastNotificationServicePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not NotificationCentreControl c)
            {
                return;
            }
            
            // Detaching from the old service before attaching to the new one means a replaced
            // service stops delivering to this control, so each message is handled once.
            if (e.OldValue is ToastNotificationService oService)
            {
                oService.Notified -= c.NotificationService_OnNotified;
            }
            
            if (e.NewValue is ToastNotificationService nService)
            {
                nService.Notified += c.NotificationService_OnNotified;
            }
        }

        private async void NotificationService_OnNotified(ToastNotificationArgs args)
        {
            // Set before the first await, because code after an await may run after the raising
            // call has already returned.
            args.Handled = true;
            // WPF windows may only be read on their dispatcher thread, so the code switches to the
            // UI context before checking IsActive.
            await AsyncUtil.SynchronizationContextUI;
            // A missing MainWindow gives null here, which is not true, so it is treated as
            // inactive and a Windows toast is used.
            if (Application.Current.MainWindow?.IsActive != true)
            {
                ShowWindowsNotification(args);
            }
            else
            {
                await ShowSchedulerNotification(args);
            }
        }

        private void ShowWindowsNotification(ToastNotificationArgs args)
        {
            try
            {
                if (Utils.GetRegistryFlag("","DisableSchedulerToastNotifications"))
                {
                    return;
                }

                var notifier = ToastNotificationManager
                    .CreateToastNotifier(PellaTia.Resources.Scheduler_ProductName);
                // The ToastText01 template holds a single text element, and the message is placed
                // into it.
                var toastXml = ToastNotificationManager.GetTemplateContent(ToastTemplateType.ToastText01);
                toastXml.GetElementsByTagName("text")[0].AppendChild(toastXml.CreateTextNode(args.Message));
                var toast = new ToastNotification(toastXml);
                notifier.Show(toast);
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch (Exception)
            {
                //ignore
            }
        }

        private async Task ShowSchedulerNotification(ToastNotificationArgs args)
        {
            var notification = new Notification
            {
                Message = args.Message,
                Level = (MessageLevel)args.Level
            };
            
            await AsyncUtil.SynchronizationContextUI;
            // Example: if an Info "Saved" is already listed, a second Info "Saved" is dropped, but
            // a Warning "Saved" is added.
            if (!NotificationItems.Any(n => n.SameAs(notification)))
            {
                NotificationItems.Add(notification);
            }
        }

        private void NotificationItems_OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Removals and resets carry no NewItems, so only additions start a timer.
            if (e.NewItems == null)
            {
                return;
            }
            
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            // The added items are copied now so that the tick closes exactly this batch, whatever
            // changes in the collection later.
            var items = e.NewItems?.OfType<object>().ToList() ?? [];
            EventHandler? onTick = null;
            // onTick is declared first so the lambda can refer to itself; it stops the timer and
            // detaches itself, so each timer fires only once.
            onTick = (_, _) =>
            {
                timer.Stop();
                timer.Tick -= onTick;
                var containerGen = NotificationToastsControl.ItemContainerGenerator;
                // OfType drops entries for which no NotificationToast was found, for example items
                // whose containers are gone.
                foreach (var toast in items.Select(containerGen.ContainerFromItem)
                             .Select(c => c.FindVisualChild<NotificationToast>())
                             .OfType<NotificationToast>())
                {
                    toast.Close();
                }
            };
            timer.Tick += onTick;
            timer.Start();
        }

        private void Toast_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is NotificationToast n)
            {
                // Only hiding removes the item; this removal is what lets SameAs accept an
                // identical message again.
                if (n is { IsVisible: false })
                {
                    if (n.DataContext is Notification notification)
                    {
                        NotificationItems.Remove(notification);
                    }
                }
            }
        }
    }
}
