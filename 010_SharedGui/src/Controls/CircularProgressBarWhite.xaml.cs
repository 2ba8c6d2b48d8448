using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SharedGui.Controls
{
    /// <summary>
    /// Indeterminate circular progress modeled after Windows 7 progress
    /// </summary>
    public partial class CircularProgressBarWhite : UserControl
    {
        /// <summary>
        /// One timer per instance, created on this control's dispatcher so ticks run on the UI
        /// thread that owns the images.
        /// </summary>
        private readonly DispatcherTimer animationTimer;
        /// <summary>
        /// -1 means no frame is shown yet, so the first tick has nothing to hide.
        /// </summary>
        private int step = -1;
        public CircularProgressBarWhite()
        {
            InitializeComponent(); 
            // At 75 ms per frame, the 12 frames make a full turn in 900 ms. Background priority
            // lets input and rendering run ahead of the ticks.
            animationTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = new TimeSpan(0, 0, 0, 0, 75) };
        }

        /// <summary>
        /// Method that starts the performing this instance
        /// </summary>
        private void Start()
        {
            // Start and Stop must stay paired. Each Start adds a handler, so two Starts without a
            // Stop would advance two frames per tick.
            animationTimer.Tick += HandleAnimationTick;
            animationTimer.Start();
        }
        /// <summary>
        /// stops the perfromingof this instance
        /// </summary>
        private void Stop()
        {
            animationTimer.Stop();
            // Removing a handler that is not attached does nothing, so a second Stop is harmless.
            animationTimer.Tick -= HandleAnimationTick;
        }
        /// <summary>
        /// Method that shows the frame
        /// </summary>
        /// <param name="indx">indx of type int</param>
        /// <param name="show">show of type bool</param>

        private void showFrame(int indx, bool show)
        {
            Visibility vis = show? Visibility.Visible : Visibility.Hidden;
            // Indexes outside 0 to 11 are ignored.
            switch(indx)
            {
                case 0: C0.Visibility = vis; return;
                case 1: C1.Visibility = vis; return;
                case 2: C2.Visibility = vis; return;
                case 3: C3.Visibility = vis; return;
                case 4: C4.Visibility = vis; return;
                case 5: C5.Visibility = vis; return;
                case 6: C6.Visibility = vis; return;
                case 7: C7.Visibility = vis; return;
                case 8: C8.Visibility = vis; return;
                case 9: C9.Visibility = vis; return;
                case 10: C10.Visibility = vis; return;
                case 11: C11.Visibility = vis; return;
            }
        }
        /// <summary>
        /// Handles the animation tick
        /// </summary>
        /// <param name="sender">Source</param>
        /// <param name="e">Event arguments</param>

        private void HandleAnimationTick(object sender, EventArgs e)
        {
            // Hiding the previous frame first keeps exactly one image visible.
            if (step >= 0) //makes sure its not the first frame
            {
                showFrame(step, false); //makes current frame invisible
            }
            // Wraps 11 back to 0. Starting from -1, the first frame shown is 0.
            step = (step + 1) % 12; //gets the next frame to step on
            showFrame(step, true); //makes the next frame visible
        }

        /// <summary>
        /// Handles the loaded
        /// </summary>
        /// <param name="sender">Source</param>
        /// <param name="e">Event arguments</param>
        private void HandleLoaded(object sender, RoutedEventArgs e)
        {
            step = -1;
        }
        /// <summary>
        /// Unloads and stops the animation
        /// </summary>
        /// <param name="sender">Source</param>
        /// <param name="e">Event arguments</param>
        private void HandleUnloaded(object sender, RoutedEventArgs e)
        {
            Stop();

        }
        /// <summary>
        /// Checks if the progess bar is displayed or not and start/stop the animation according
        /// </summary>
        /// <param name="sender">Source</param>
        /// <param name="e">Event arguments</param>
        private void HandleVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The animation runs only while the control is actually visible. Stopping keeps step,
            // so the animation resumes from the same frame.
            if ((bool) e.NewValue == true)
            {
                Start();
            }
            else
            {
                Stop();
            }
            
        }
    }
}
