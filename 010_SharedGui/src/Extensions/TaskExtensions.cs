/*
 * Runs a task and shows a busy indicator only if it is still running when a delay ends. The
 * indicator is the main window's loader, or for RunWithLoaderWindow a separate small window. Each
 * method races the task against Task.Delay and shows the indicator only when the delay wins. It
 * removes the indicator in a finally block, so a faulted or cancelled task still clears it. The
 * int and no-timeout overloads forward to the TimeSpan versions.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SharedGui.CustomControls;
using vim.AppOp;

namespace SharedGui.Extensions
{
    public static class TaskExtensions
    {
        /// <summary>
        /// With this default, a task taking 300 ms never shows the loader; one taking 3 s shows it
        /// at about 1 s and hides it when the task ends.
        /// </summary>
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(1);

        public static async Task<T> RunWithLoader<T>(this Task<T> task, string loaderText, TimeSpan timeOut)
        {
            // Task.Delay treats an infinite timespan (or -1 ms from the int overloads) as never
            // elapsing, so the loader never appears; a zero timeout shows it at once unless the
            // task has already completed.
            var delayTask = Task.Delay(timeOut);
            // WhenAny does not throw for a faulted task; the fault surfaces later at the await of
            // the task inside the try.
            if (await Task.WhenAny(task, delayTask) == delayTask)
            {
                await AsyncUtil.SynchronizationContextUI;
                Application.Current.MainWindow.ShowLoader(loaderText);
            }

            try
            {
                return await task;
            }
            finally
            {
                // HideLoader runs even when the loader was never shown; it only sets the shown
                // flag to false.
                await AsyncUtil.SynchronizationContextUI;
                Application.Current.MainWindow.HideLoader();
            }
        }

        public static Task<T> RunWithLoader<T>(this Task<T> task, string loaderText, int timeoutInMilliseconds)
        {
            return RunWithLoader(task, loaderText, TimeSpan.FromMilliseconds(timeoutInMilliseconds));
        }

        public static Task<T> RunWithLoader<T>(this Task<T> task, string loaderText)
        {
            return RunWithLoader(task, loaderText, DefaultTimeout);
        }

        public static async Task RunWithLoader(this Task task, string loaderText, TimeSpan timeOut)
        {
            var delayTask = Task.Delay(timeOut);
            // If the task wins the race it is awaited here, so its exception reaches
            // this caller.
            if (await Task.WhenAny(task, delayTask) != delayTask)
            {
                await task;
                return;
            }

            // The UI synchronization context is awaited only when the current managed thread
            // differs from the one recorded as that context's thread.
            if (Environment.CurrentManagedThreadId != AsyncUtil.SynchronizationContextManagedThreadId)
            {
                await AsyncUtil.SynchronizationContextUI;
            }
            Application.Current.MainWindow.ShowLoader(loaderText);

            try
            {
                // With ConfigureAwait(false) the rest may resume on another thread, which is why
                // the finally block checks the thread id again.
                await task.ConfigureAwait(false);
            }
            finally
            {
                if (Environment.CurrentManagedThreadId != AsyncUtil.SynchronizationContextManagedThreadId)
                {
                    await AsyncUtil.SynchronizationContextUI;
                }
                Application.Current.MainWindow.HideLoader();
            }
        }

        public static async Task RunWithLoaderWindow(this Task task, TimeSpan delay)
        {
            var delayTask = Task.Delay(delay);
            if (await Task.WhenAny(task, delayTask) != delayTask)
            {
                await task;
                return;
            }

            if (Environment.CurrentManagedThreadId != AsyncUtil.SynchronizationContextManagedThreadId)
            {
                await AsyncUtil.SynchronizationContextUI;
            }
            // The window is created after the thread check above, because it is built and shown on
            // that thread.
            var loaderWindow = ShowLoaderWindow();

            try
            {
                await task.ConfigureAwait(false);
            }
            finally
            {
                if (Environment.CurrentManagedThreadId != AsyncUtil.SynchronizationContextManagedThreadId)
                {
                    await AsyncUtil.SynchronizationContextUI;
                }
                // Close runs in finally, so a faulted task still removes the topmost window before
                // the exception reaches the caller.
                loaderWindow.Close();
            }
        }

        /// <summary>
        /// Builds a borderless, topmost, transparent window that sizes to a white rounded panel
        /// holding a medium Loader and opens it centred on the screen.
        /// </summary>
        private static CustomControls.Window ShowLoaderWindow()
        {
            var window = new CustomControls.Window
            {
                Content = new Border
                {
                    Background = Brushes.White,
                    Padding = new Thickness(10),
                    Child = new Loader
                    {
                        Size = Loader.LoaderSize.Medium,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    CornerRadius = new CornerRadius(4)
                },
                ShowInTaskbar = false,
                Background = Brushes.Transparent,
                Topmost = true,
                WindowStyle = WindowStyle.None,
                Padding = new Thickness(),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            // FindResource throws if no resource has this key; the as cast leaves Style null if
            // the resource is not a Style.
            window.Style = window.FindResource("WindowStyle") as Style;
            window.Show();
            return window;
        }

        public static Task RunWithLoader(this Task task, string loaderText, int timeoutInMilliseconds)
        {
            return RunWithLoader(task, loaderText, TimeSpan.FromMilliseconds(timeoutInMilliseconds));
        }

        public static Task RunWithLoader(this Task task, string loaderText)
        {
            return RunWithLoader(task, loaderText, DefaultTimeout);
        }
    }
}
