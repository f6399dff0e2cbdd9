/*
 * Shows a modal window that collects a key string. KeyBox is bound to this window's KeyCode
 * property, and the setter raises PropertyChanged so the binding stays in step with the text. OK
 * sets DialogResult to true, which ends a ShowDialog call. Cancel sets it to false. Releasing
 * Enter or Escape goes through those same two handlers.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FlashProgrammer
{
    /// <summary>
    /// Interaction logic for KeyEnterDialog.xaml
    /// </summary>
    public partial class KeyEnterDialog : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        private string _key = "";

        public KeyEnterDialog()
        {
            InitializeComponent();

            // Making the window the box's DataContext lets the box's binding reach KeyCode. The
            // box gets focus so that typing goes straight into it.
            KeyBox.DataContext = this;
            KeyBox.Focus();
        }

        public string KeyCode
        {
            get
            {
                return _key;
            }
            set
            {
                _key = value;
                NotifyPropertyChanged("KeyCode");
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();

        }

        /// <summary>
        /// This reacts when a key is released. The handlers it calls get null event args, which
        /// they never read.
        /// </summary>
        private void Window_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Cancel_Click(this, null);
            }

            if (e.Key == Key.Return)
            {
                OK_Click(this, null);
            }
        }
    }
}
