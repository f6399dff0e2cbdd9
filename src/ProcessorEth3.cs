/*
 * Flashes a firmware image to a board over a serial port on a background thread and reports
 * progress to a WPF window. The constructor reads the image header to fill the description and
 * value lists and to set _isIsomVersion. Run starts ProgramProc, which runs three steps in order.
 * InitBoot opens the port, sends "upgrade" and waits for a start character. UploadProgram sends
 * the file by XModem. WaitForUpgradeFinish then parses the board's text until success, failure,
 * timeout or stop. Stop and Cancel clear _cont, which every loop polls. Setters store under
 * lock(this) and raise PropertyChanged through the parent's Dispatcher.
 */
using System;
using System.Threading;
using System.IO.Ports;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Text;

namespace FlashProgrammer
{
    class ProcessorEth3 : IProcessor, INotifyPropertyChanged
    {
        private string _status;
        /// <summary>
        /// Set true by InitBoot once connecting starts, and cleared when the upgrade wait ends or
        /// by Cancel.
        /// </summary>
        private bool _canCancel = false;
        private double _progress;
        /// <summary>
        /// False while ProgramProc is working, so the window cannot start another step meanwhile.
        /// </summary>
        private bool _canStop = true;
        private Thread _workThread;
        /// <summary>
        /// Worker most recently told to stop; Run joins it before starting a new one.
        /// </summary>
        private Thread _stoppedThread;
        private string _timeLeftStr = "";
        private string _portName = "COM1";
        /// <summary>
        /// Shared between the UI thread and the worker; the worker loops read it directly, without
        /// the lock, on every pass.
        /// </summary>
        private bool _cont = true;
        MainWindow _parent;
        private bool _indetermined;
        private string _filePath = null;
        private bool _cancelled = false;
        private bool _done = false;

        private string _product = "";
        private string _version = "";
        private string _build = "";

        public delegate void NotifyDelegate(string info);

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Runs on the UI thread when queued by the setters below; with no subscribers it does
        /// nothing.
        /// </summary>
        protected void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        /// <summary>
        /// Parallel to _valueList: entry i of one describes entry i of the other, so both must be
        /// added to in the same order.
        /// </summary>
        private ObservableCollection<string> _descriptionList = new ObservableCollection<string>();
        private ObservableCollection<string> _valueList = new ObservableCollection<string>();

        /// <summary>
        /// Whole image, loaded by UploadProgram just before sending.
        /// </summary>
        private byte[] _file = null;
        /// <summary>
        /// First bytes of the image, at most 64, used only to read the header fields.
        /// </summary>
        private byte[] _fileInfo = null;

        private enum Eth3Status
        {
            Success     = 0x40, // @
            Unknown_cmd = 0x41, // A
            Invalid_cmd = 0x42, // B
            Invalid_Addr= 0x43, // C
            Flash_fail  = 0x44, // D
        };

        /// <summary>
        /// Chooses how "Upgrade finished" is handled: when true the wait goes on until "Upgrade
        /// successful" arrives; when false it ends there.
        /// </summary>
        private bool _isIsomVersion = false;

        /// <summary>
        /// The image header is read here, at construction, so the lists are ready before any run.
        /// </summary>
        public ProcessorEth3(MainWindow parent, string filePath)
        {
            _parent = parent;
            _filePath = filePath;
            FillDescriptionValues();
        }

        /// <summary>
        /// Reported as fixed, whatever the image contains.
        /// </summary>
        public ProcessorType ProcessorType
        {
            get { return ProcessorType.AT91SAM9G25; }
        }

        /// <summary>
        /// Header layout used: bytes 0–15 product, 32–39 version, 40–47 build; bytes 16–31 are not
        /// read. For example, a 100-byte file gives 64 header bytes and all four rows; a 30-byte
        /// file gives only the Processor row.
        /// </summary>
        private void FillDescriptionValues()
        {
            _descriptionList.Clear();
            _valueList.Clear();

            _descriptionList.Add("Processor");
            _valueList.Add("IB2 Ethernet AT91SAM9G25");

            const int MAX_PROD_CHARS = 16;
            const int MAX_VER_CHARS = 8;

            try
            {
                using (FileStream fs = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (BinaryReader reader = new BinaryReader(fs))
                    {
                        // Capping at 64 keeps the int cast in range for any file length.
                        _fileInfo = reader.ReadBytes((int)Math.Min(reader.BaseStream.Length, 64));
                    }
                }
            }
            catch (Exception)
            {
                // If the image cannot be read, or is shorter than the 48 bytes of its header, only
                // the Processor row is listed and _isIsomVersion stays false.
                return;
            }
            if (_fileInfo.Length < 48)
            {
                return;
            }

            byte[] tmpData = new byte[MAX_PROD_CHARS];
            Array.Copy(_fileInfo, 0, tmpData, 0, MAX_PROD_CHARS);
            // Padding bytes are kept in the string, so a short name padded with zero bytes carries
            // trailing NUL characters into the list and the checks below.
            _product = Encoding.ASCII.GetString(tmpData);
            _descriptionList.Add("Product");
            _valueList.Add(_product);

            // Any product text without either substring, a blank one included, counts as the Isom
            // variant.
            if (_product.Contains("Ethernet Repl") || _product.Contains("Ethernet Boot"))
            {
                _isIsomVersion = false;
            }
            else
            {
                _isIsomVersion = true;
            }

            tmpData = new byte[MAX_VER_CHARS];
            Array.Copy(_fileInfo, 32, tmpData, 0, MAX_VER_CHARS);
            _version = Encoding.ASCII.GetString(tmpData);
            _descriptionList.Add("Version");
            _valueList.Add(_version);

            tmpData = new byte[MAX_VER_CHARS];
            Array.Copy(_fileInfo, 40, tmpData, 0, MAX_VER_CHARS);
            _build = Encoding.ASCII.GetString(tmpData);
            _descriptionList.Add("Build");
            _valueList.Add(_build);
        }

        /// <summary>
        /// Each notifying property follows this pattern: the value is written under lock(this),
        /// then BeginInvoke queues the change event, so the worker never waits for the UI thread.
        /// </summary>
        public String Status
        {
            get
            {
                String s;
                lock (this) { s = _status; }
                return s;
            }
            set
            {
                lock (this)
                {
                    _status = value;
                }
                _parent.Dispatcher.BeginInvoke(new NotifyDelegate(NotifyPropertyChanged), "Status");
            }
        }

        public bool CanStop
        {
            get
            {
                Boolean b;
                lock (this) { b = _canStop; }
                return b;
            }
            set
            {
                lock (this)
                {
                    _canStop = value;
                }
                _parent.Dispatcher.BeginInvoke(new NotifyDelegate(NotifyPropertyChanged), "CanStop");
            }
        }

        public bool CanCancel
        {
            get
            {
                bool b;
                lock (this) { b = _canCancel; }
                return b;
            }
            set
            {
                lock (this)
                {
                    _canCancel = value;
                }
                _parent.Dispatcher.BeginInvoke(new NotifyDelegate(NotifyPropertyChanged), "CanCancel");
            }
        }

        /// <summary>
        /// A value of -1 means unknown length and turns Indetermined on; any other value turns it
        /// off. The nested lock(this) in Indetermined is allowed because the same thread already
        /// holds it.
        /// </summary>
        public double Progress
        {
            get
            {
                Double d;
                lock (this) { d = _progress; }
                return d;
            }
            set
            {
                lock (this)
                {
                    _progress = value;
                    if (value == -1)
                        Indetermined = true;
                    else
                        Indetermined = false;
                }
                _parent.Dispatcher.BeginInvoke(new NotifyDelegate(NotifyPropertyChanged), "Progress");
            }
        }

        public ObservableCollection<String> DescriptionList
        {
            get
            {
                return _descriptionList;
            }
        }

        public ObservableCollection<String> ValueList
        {
            get
            {
                return _valueList;
            }
        }

        public String TimeLeftStr
        {
            get
            {
                String s;
                lock (this) { s = _timeLeftStr; }
                return s;
            }
            set
            {
                lock (this)
                {
                    _timeLeftStr = value;
                }
                _parent.Dispatcher.BeginInvoke(new NotifyDelegate(NotifyPropertyChanged), "TimeLeftStr");
            }
        }

        public bool Indetermined
        {
            get
            {
                Boolean b;
                lock (this) { b = _indetermined; }
                return b;
            }
            set
            {
                lock (this)
                {
                    _indetermined = value;
                }
                _parent.Dispatcher.BeginInvoke(new NotifyDelegate(NotifyPropertyChanged), "Indetermined");
            }
        }

        /// <summary>
        /// Backed by _cont, the same flag Stop and Cancel clear, so the end-of-run wait in
        /// ProgramProc ends when either is called.
        /// </summary>
        public bool Continue
        {
            get
            {
                Boolean b;
                lock (this) { b = _cont; }
                return b;
            }
            set
            {
                lock (this)
                {
                    _cont = value;
                }
                _parent.Dispatcher.BeginInvoke(new NotifyDelegate(NotifyPropertyChanged), "Continue");
            }
        }

        public bool IsDone
        {
            get
            {
                bool done = false;
                lock (this) { done = _done; }
                return done;
            }
            set
            {
                lock (this)
                {
                    _done = value;
                }
                _parent.Dispatcher.BeginInvoke(new NotifyDelegate(NotifyPropertyChanged), "IsDone");
            }
        }

        /// <summary>
        /// -2 before any run, -1 while a run is in progress, 0 only after a successful upgrade.
        /// </summary>
        private int _statusCode = -2;
        public int StatusCode
        {
            get
            {
                int code;
                lock (this) { code = _statusCode; }
                return code;
            }
            private set
            {
                lock (this)
                {
                    _statusCode = value;
                }
                _parent.Dispatcher.BeginInvoke(new NotifyDelegate(NotifyPropertyChanged), "StatusCode");
            }
        }

        /// <summary>
        /// Derived from _workThread. The setter ignores its value and raises the event directly on
        /// the calling thread, not through the Dispatcher.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                return _workThread != null;
            }
            set
            {
                NotifyPropertyChanged("IsRunning");
            }
        }

        /// <summary>
        /// Appends one character per read, pausing 50 ms after each, until the text contains
        /// StrToCompare or _cont is cleared. Both of those end with true. A read timeout or port
        /// error gives false.
        /// </summary>
        private bool WaitForCommand(SerialPort port, out String line, String StrToCompare)
        {
            line = "";
            try
            {
                do
                {
                    line = line + ((char)port.ReadChar());
                    Thread.Sleep(50);
                }
                while (!line.Contains(StrToCompare) && _cont);
            }
            catch (TimeoutException)
            {
                return false;
            }
            catch (System.IO.IOException)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the board's text one character at a time and matches markers against the
        /// accumulated buffer. Each failure marker returns false with line reduced to that short
        /// text for the caller to show. "Finalising upgrade" starts a 60-second countdown that ends
        /// in "Connection timeout." Until then waitTime stays 0 and no timeout applies.
        /// </summary>
        private bool WaitForUpgradeFinish(SerialPort port, out string line)
        {
            line = "";
            bool waiting = false;
            bool finish = false;

            // A short timeout makes ReadChar return often, so the countdown and _cont are checked
            // even when the board is silent.
            port.ReadTimeout = 100;
            DateTime start = DateTime.Now;
            int waitTime = 0;
            string stateMsg = "";

            do
            {
                try
                {
                    line = line + ((char)port.ReadChar());
                }
                catch (TimeoutException)
                {
                }
                catch (System.IO.IOException)
                {
                    CanCancel = false;
                    return false;
                }

                if (line.Contains("Application header not valid"))
                {
                    line = "Application header not valid";
                    return false;
                }
                if (line.Contains("Application not valid"))
                {
                    line = "Application not valid";
                    return false;
                }
                if (line.Contains("Saving failed"))
                {
                    line = "Saving failed";
                    return false;
                }
                if (line.Contains("Checking failed"))
                {
                    line = "Checking failed";
                    return false;
                }
                if (line.Contains("Download failed"))
                {
                    line = "Download failed";
                    return false;
                }
                // Non-Isom images are done here. Isom images only stop the countdown and keep
                // reading for "Upgrade successful".
                if (line.Contains("Upgrade finished"))
                {
                    line = "Upgrade finished";
                    if (_isIsomVersion)
                        waiting = false;
                    else
                        finish = true;
                }
                // This shows the text and stops the countdown. The loop ends only once the line's
                // newline arrives, at the check below.
                if (line.Contains("Upgrade successful"))
                {
                    Status = line;
                    waiting = false;
                }
                if (line.Contains("Upgrade failed"))
                {
                    line = "Upgrade failed";
                    return false;
                }
                // While this text stays in the buffer, start is reset on every pass. The countdown
                // therefore really begins when the line's newline clears the buffer.
                if (line.Contains("Finalising upgrade"))
                {
                    waiting = true;
                    start = DateTime.Now;
                }

                // A complete line has CR and LF removed. Any line other than the success line is
                // shown as a module check, and the buffer is cleared so its markers are not
                // matched again.
                if (line.Contains("\n"))
                {
                    line = line.Replace("\n", string.Empty);
                    line = line.Replace("\r", string.Empty);
                    if (line.Length > 0)
                    {
                        if (line.Contains("Upgrade successful"))
                        {
                            Status = line;
                            finish = true;
                        }
                        else
                        {
                            stateMsg = "Checking: Module - " + line;
                            Status = stateMsg;
                            if (waiting)
                            {
                                Status = stateMsg + "  (waiting " + waitTime + " sec)";
                            }
                            line = "";
                            Thread.Sleep(1500);
                        }
                    }
                }

                // Example: 12.4 s after start, waitTime becomes 60 − 12 = 48. Status is rewritten
                // only when that whole-second value changes, not every 10 ms. At 61 s it becomes
                // −1, and the timeout below fires.
                if (waiting)
                {
                    if (waitTime != 60 - (int)(DateTime.Now - start).TotalSeconds)
                    {
                        waitTime = 60 - (int)(DateTime.Now - start).TotalSeconds;
                        Status = stateMsg + "  (waiting " + waitTime + " sec)";
                    }
                }

                if (waitTime < 0)
                {
                    line = "Connection timeout.";
                    return false;
                }

                Thread.Sleep(10);

            } while (!finish && _cont);

            // Reached when the loop ends through success or stop; a stop still returns false.
            CanCancel = false;
            if (!_cont)
            {
                return false;
            }

            return true;
        }

		/// <summary>
		/// Polls every 50 ms and looks only at the last character of the newest chunk. An empty
		/// chunk leaves the previous character in c. 'C' gives bCheckSum false, and character code
		/// 21 gives true. ReadExisting does not wait for data, so the loop ends only on one of
		/// those characters or when _cont is cleared.
		/// </summary>
		private bool WaitFor_C_or_NAK(SerialPort port, out bool bCheckSum)
        {
            bCheckSum = false;
            string s = "";
            Char c = ' ';
            try
            {
                while(true)
                {
                    if (!_cont)
                    {
                        break;
                    }
                    s = port.ReadExisting();
                    if (s.Length > 0)
                    {
                        c = s[s.Length - 1];
                    }
                    if (c == 'C')
                    {
                        bCheckSum = false;
                        return true;
                    }
                    else if (c == ((char)21))
                    {
                        bCheckSum = true;
                        return true;
                    }
                    Thread.Sleep(50);
                }
            }
            catch (TimeoutException)
            {
                return false;
            }
            catch (System.IO.IOException)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Set through InitBoot's out parameter and passed to XModem_Send, so InitBoot must
        /// complete before UploadProgram.
        /// </summary>
        bool bCheckSumUse = false;

        /// <summary>
        /// Re-reads the whole file on each call, so the image sent matches the file on disk at
        /// upload time. A read error gives false before anything is sent.
        /// </summary>
        private bool UploadProgram(SerialPort port)
        {
            if (!String.IsNullOrEmpty(_filePath))
            {
                try
                {
                    using (FileStream fs = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        using (BinaryReader reader = new BinaryReader(fs))
                        {
                            _file = reader.ReadBytes((int)reader.BaseStream.Length);
                        }
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
            // With no file there is nothing to send.
            if (_file == null)
            {
                return false;
            }

            Thread.Sleep(50);
            XModem xm = new XModem();
            return xm.XModem_Send(_file, port, this, bCheckSumUse, false);
        }

        /// <summary>
        /// Each attempt reopens the port at 115200 baud, 8 data bits, no parity and one stop bit,
        /// then sends "upgrade" with the NewLine set by ProgramProc. The result of WaitFor_C_or_NAK
        /// is returned directly. Only a timeout or port error during open or write leads to the
        /// Yes/No retry prompt. A port already in use ends at once without retry.
        /// </summary>
        private bool InitBoot(SerialPort port)
        {
            bool retry = true;
            CanCancel = true;
            int nTimeout = 60000;

            while (retry && _cont)
            {
                try
                {
                    // Closing first lets a retry apply the settings below to a fresh open.
                    if (port.IsOpen)
                    {
                        port.Close();
                    }
                    DateTime start = DateTime.Now;
                    Trace.WriteLine(start);

                    port.BaudRate = 115200;
                    port.StopBits = StopBits.One;
                    port.PortName = _portName;
                    port.Parity = Parity.None;
                    port.DataBits = 8;
                    port.ReadTimeout = nTimeout;
                    port.Open();

                    // Leftover input is dropped so an old start character cannot be taken as the
                    // reply.
                    port.DiscardInBuffer();
                    port.DiscardOutBuffer();

                    Thread.Sleep(1000);
                    Trace.WriteLine((DateTime.Now - start).TotalMilliseconds);

                    start = DateTime.Now;
                    port.ReadTimeout = 5000;
                    port.WriteLine(@"upgrade");
                    Trace.WriteLine((DateTime.Now - start).TotalMilliseconds);

                    start = DateTime.Now;
                    return (WaitFor_C_or_NAK(port, out bCheckSumUse));
                }
                catch (UnauthorizedAccessException)
                {
                    MessageBox.Show("Port already in use.", "Initialization Process Failed.");
                    return false;
                }
                catch (TimeoutException) { }
                catch (System.IO.IOException) { }

                if (_cont)
                {
                    MessageBoxResult result = MessageBox.Show("Initialization Process Failed. Retry?", "Initialization Process Failed.", MessageBoxButton.YesNo);
                    if (result == MessageBoxResult.No)
                    {
                        retry = false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Runs the connect, upload and wait steps in order. Each step runs only while the previous
        /// one succeeded and _cont is still set, so a stop skips every later step. Failures are
        /// reported through Status and Progress, and StatusCode becomes 0 only on success.
        /// </summary>
        private void ProgramProc()
        {
            CanStop = false;
            try
            {
                // Errors here are ignored, so programming goes on with the port as it is.
                SerialPortFixer.Execute(_portName);
            }
            catch (Exception)
            {

            }
            bool finished = true;
            StatusCode = -1;

            try
            {
                using (SerialPort port = new SerialPort())
                {
                    Status = "Initializing Communication";
                    Indetermined = true;
                    // Makes WriteLine("upgrade") in InitBoot end with a carriage return.
                    port.NewLine = "\r";
                    finished = InitBoot(port);
                    if (!finished && _cont)
                    {
                        Status = "Initialization failed";
                        Progress = 0;
                    }

                    if (finished && _cont)
                    {
                        Thread.Sleep(50);
                        Progress = 0;
                        Indetermined = false;
                        Status = "Uploading new firmware";
                        Thread.Sleep(1000);
						finished = UploadProgram(port);
                        if (!finished && _cont)
                        {
                            Status = "Failed to upload new firmware";
                            Progress = 0;
                        }
                    }
                    
                    if (finished && _cont)
                    {
                        // -1 switches the window to an indeterminate bar while the board checks
                        // the image.
                        Progress = -1;

                        string resp;

                        Status = "Checking: ";

                        finished = WaitForUpgradeFinish(port, out resp);
                        // The board's specific failure text is shown for one second before the
                        // general message.
                        if (!finished && _cont)
                        {
                            Status = resp;
                            Thread.Sleep(1000);
                            Status = " Upgrade failed.";
                            Progress = 0;
                        }

                        if (finished)
                        {
                            Status = resp;
                            StatusCode = 0;
                        }
                    }
                }
            }
            catch (System.IO.IOException)
            {
                Status = "Error on port!";
                Progress = 0;
            }
            catch (TimeoutException)
            {
                Status = "Error on port!";
                Progress = 0;
            }
            catch (ThreadAbortException)
            {
                _workThread = null;
                CanStop = true;
                return;
            }

            // Progress ends at 100 only when StatusCode is 0. The worker then stays alive until
            // Stop or Cancel clears _cont.
            CanStop = true;
            IsDone = true;
            Progress = StatusCode == 0 ? 100 : 0;
            while (Continue)
            {
                Thread.Sleep(50);
            }
            // After Cancel, _workThread is still set until this point, so IsRunning stays true
            // until the worker exits.
            _workThread = null;
            IsRunning = false;
        }

        /// <summary>
        /// IsRunning is raised after Start, on the calling thread.
        /// </summary>
        public void Run(string portName)
        {
            // _cont must be reset before the thread starts. A previous Stop or Cancel leaves it
            // false, and every step would be skipped. A worker that Stop or Cancel left still
            // finishing is waited for first, so that it cannot resume.
            if (_stoppedThread != null)
            {
                _stoppedThread.Join();
            }
            _cont = true;
            IsDone = false;
            _portName = portName;
            _workThread = new Thread(new ThreadStart(ProgramProc));
            _workThread.Start();
            IsRunning = true;
        }

        public void RunDefault(String portName)
        {
        }

        /// <summary>
        /// Clearing _workThread makes IsRunning false at once while the worker finishes its current
        /// step. "Stopping..." is shown only if the run had not already finished.
        /// </summary>
        public void Stop()
        {
            if (_workThread != null)
            {
                _cont = false;
                _stoppedThread = _workThread;
                _workThread = null;
                if (!IsDone)
                    Status = "Stopping...";
            }
        }

        /// <summary>
        /// Unlike Stop, the worker reference is kept. CanCancel is cleared even when no worker is
        /// running.
        /// </summary>
        public void Cancel()
        {
            if (_workThread != null)
            {
                _cont = false;
                _stoppedThread = _workThread;
            }
            CanCancel = false;
            _cancelled = true;
        }
    };
}
