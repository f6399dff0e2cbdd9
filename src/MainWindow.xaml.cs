using System;
using System.ComponentModel;
using System.Configuration;
using System.IO.Ports;
using System.Windows;
using Microsoft.Win32;

namespace FlashProgrammer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml. The window's DataContext is the current processor,
    /// so its bindings follow the notifications the processor raises.
    /// </summary>
    public partial class MainWindow : Window
    {
        private IProcessor _processor;

        /// <summary>
        /// The first processor is the App.config setting "Processor", the first item without it;
        /// the first port is selected.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            ProcessorBox.SelectedIndex = 0;
            string processor = ConfigurationManager.AppSettings["Processor"];
            if (processor != null)
                ProcessorBox.SelectedItem = processor;

            PortBox.ItemsSource = SerialPort.GetPortNames();
            PortBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Show key window and return key string, or null when it was cancelled.
        /// </summary>
        public string ShowKeyWindow()
        {
            KeyEnterDialog dialog = new KeyEnterDialog();
            dialog.Owner = this;
            if (dialog.ShowDialog() == true)
                return dialog.KeyCode;
            return null;
        }

        private IProcessor CreateProcessor(string filePath)
        {
            switch (ProcessorBox.SelectedItem as string)
            {
                case "R8C": return new ProcessorR8C(this, filePath);
                case "RABBIT": return new ProcessorRABBIT(this, filePath);
                case "IB2 Ethernet": return new ProcessorEth2(this, filePath);
                case "IB2 Ethernet AT91SAM9G25": return new ProcessorEth3(this, filePath);
                default: return new ProcessorM16C(this, filePath);
            }
        }

        /// <summary>
        /// A processor that the new one replaces is stopped first, so its worker thread ends.
        /// </summary>
        private void Start(string filePath, string portName)
        {
            if (_processor != null)
                _processor.Stop();

            _processor = CreateProcessor(filePath);
            DataContext = _processor;
            _processor.Run(portName);
        }

        /// <summary>
        /// In silent mode the run starts at once, and the application ends with the processor's
        /// StatusCode when it is done.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            App app = (App)Application.Current;
            if (!app.SilentMode)
                return;

            Start(app.ArgsFileName, app.ArgsComPort ?? PortBox.SelectedItem as string);
            _processor.PropertyChanged += SilentProcessor_PropertyChanged;
        }

        private void SilentProcessor_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            IProcessor processor = (IProcessor)sender;
            if (e.PropertyName == "IsDone" && processor.IsDone)
            {
                processor.Stop();
                Application.Current.Shutdown(processor.StatusCode);
            }
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            if (dialog.ShowDialog(this) == true)
                FileBox.Text = dialog.FileName;
        }

        private void Start_Click(object sender, RoutedEventArgs e)
        {
            Start(FileBox.Text, PortBox.SelectedItem as string);
        }

        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            if (_processor != null)
                _processor.Stop();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (_processor != null)
                _processor.Cancel();
        }

        /// <summary>
        /// Stops the current processor, so no worker thread keeps the process alive.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (_processor != null)
                _processor.Stop();
        }
    }
}
