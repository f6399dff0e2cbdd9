using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Resources;
using System.Timers;

namespace FlashProgrammer
{
    public partial class Splash : Window
    {
        // Creates main window.
        MainWindow _mainWnd = new MainWindow();
        public Splash()
        {
            InitializeComponent();
        }

        // When splash window is loaded, create timer. Timer is used to show splash screan for about 3 seconds.
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Silent mode
            if ((App.Current as App).SilentMode)
            {
                CloseSplash(this, null);
            }
            else
            {
                Timer timer = new Timer();
                // Interval is in milliseconds, so the splash closes about 2.8 seconds after
                // loading.
                timer.Interval = 2800;
                timer.AutoReset = false;
                timer.Elapsed += new ElapsedEventHandler(TimerElapsed);
                timer.Start();
            }

            // The main window is shown in both modes; in silent mode the splash closes before this
            // line runs.
            _mainWnd.Show();
        }

        // Close splash screan window.
        private void CloseSplash(object sender, RoutedEventArgs e)
        {
            Close();        
        }

        // Delegate that is called when timer elapses.
        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so Close must be
            // marshalled to the window's dispatcher thread.
            Dispatcher.Invoke(new RoutedEventHandler(CloseSplash), this, null);        
        }
    }
}
