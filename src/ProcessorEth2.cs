/*
 * Flashes a firmware image to a module over a serial port on a background thread and reports
 * progress to the window through property-change notifications. Run starts ProgramProc. It reopens
 * the port, sends "upgrade" until the module reports that it is switching to its bootloader,
 * uploads the file in acknowledged 76-byte packets, then sends a reset. Most state properties are
 * read and written under a lock on the instance, and their setters raise the change event through
 * the parent window's Dispatcher so the worker thread can set them. Stop clears the shared _cont
 * flag, which the worker's loops check, and the next Run joins that worker before it starts
 * another.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.IO.Ports;
using System.Windows;
using System.IO;
using System.Diagnostics;
using System.Collections.ObjectModel;

namespace FlashProgrammer
{
    class ProcessorEth2 : IProcessor, INotifyPropertyChanged
    {
        public delegate void NotifyDelegate(string info);

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        private string _status;
        private double _progress;
        private string _timeLeftStr = "";
        /// <summary>
        /// Holds the current worker, or null when none is running. IsRunning is derived from it.
        /// </summary>
        private Thread _workThread;
        /// <summary>
        /// Holds the worker that Stop detached. The next Run joins it so the old run cannot overlap
        /// the new one.
        /// </summary>
        private Thread _stoppedThread;
        private bool _canStop = true;
        private MainWindow _parent;
        private bool _indetermined = false;
        /// <summary>
        /// Run replaces this default with the port it is given.
        /// </summary>
        private string _portName = "COM1";
        private string _filePath;
        /// <summary>
        /// This is the run flag shared by both threads. Most of the worker's loops end when Stop
        /// clears it, and the finished worker keeps waiting until it is cleared.
        /// </summary>
        private bool _cont = true;
        private bool _done = false;
        /// <summary>
        /// The image bytes stay here between runs. With an empty path, UploadProgram sends whatever
        /// an earlier run loaded.
        /// </summary>
        private byte[] _file;
        private bool _canCancel;
        /// <summary>
        /// Descriptions and values are parallel lists: the description at each index belongs to the
        /// value at the same index.
        /// </summary>
        private ObservableCollection<String> _descriptionList = new ObservableCollection<String>();
        private ObservableCollection<String> _valueList = new ObservableCollection<String>();
        private int _statusCode;
        /// <summary>
        /// These are the status byte values read back by GetStatus. The reply byte is cast straight
        /// to this enum, so a byte outside these five still becomes an Eth2Status value.
        /// </summary>
        private enum Eth2Status
        {
            Success = 0x40,
            Unknown_cmd = 0x41,
            Invalid_cmd = 0x42,
            Invalid_Addr = 0x43,
            Flash_fail = 0x44
        };

        /// <summary>
        /// Only stores the window and the file path; the port and the file are first used by Run.
        /// </summary>
        public ProcessorEth2(MainWindow parent, String filePath)
        {
            _parent = parent;
            _filePath = filePath;

            FillDescriptionValues();
        }

        public ProcessorType ProcessorType
        {
            get
            {
                return ProcessorType.M16C;
            }
        }

        /// <summary>
        /// Both lists are cleared before being refilled, so calling this again leaves one pair
        /// instead of duplicates.
        /// </summary>
        private void FillDescriptionValues()
        {
            _descriptionList.Clear();
            _valueList.Clear();

            _descriptionList.Add("Processor");
            _valueList.Add("IB2 Ethernet");
        }

        public String Status
        {
            get
            {
                String retVal;
                // The lock matters because the worker thread writes Status while the UI thread
                // reads it.
                lock (this)
                {
                    retVal = _status;
                }
                return retVal;
            }
            set
            {
                lock (this)
                {
                    _status = value;
                }
                // BeginInvoke queues the notification on the UI thread and returns at once, so the
                // worker never waits for the window. The lock is already released when the
                // notification is queued.
                _parent.Dispatcher.BeginInvoke(new NotifyDelegate(NotifyPropertyChanged), "Status");
            }
        }

        public bool CanStop
        {
            get
            {
                bool retVal;
                lock (this)
                {
                    retVal = _canStop;
                }
                return retVal;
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
                bool retVal;
                lock (this)
                {
                    retVal = _canCancel;
                }
                return retVal;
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

        // /progress is 0-100
        public double Progress
        {
            get
            {
                double retVal;
                lock (this)
                {
                    retVal = _progress;
                }
                return retVal;
            }
            set
            {
                lock (this)
                {
                    _progress = value;
                    // A value of -1 turns on Indetermined; any other value, such as 42.5, turns it
                    // off. Indetermined takes the same instance lock, which the same thread may
                    // take again while it already holds it.
                    if (value == -1)//indetermined progress case
                    {
                        Indetermined = true;
                    }
                    else
                    {
                        Indetermined = false;
                    }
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
                String retVal;
                lock (this)
                {
                    retVal = _timeLeftStr;
                }
                return retVal;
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
                bool retVal;
                lock (this)
                {
                    retVal = _indetermined;
                }
                return retVal;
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
        /// Continue is the locked, public form of the _cont flag that the worker polls.
        /// </summary>
        public bool Continue
        {
            get
            {
                bool retVal;
                lock (this)
                {
                    retVal = _cont;
                }
                return retVal;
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
                bool retVal;
                lock (this)
                {
                    retVal = _done;
                }
                return retVal;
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

        public int StatusCode
        {
            get
            {
                int retVal;
                lock (this)
                {
                    retVal = _statusCode;
                }
                return retVal;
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
        /// The getter reports whether a worker thread reference is set. The setter ignores its
        /// value and only raises the notification, so bindings read the getter again.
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
        /// Reads one character at a time, pausing 50 ms after each, until the text read so far
        /// contains the bootloader message or _cont is cleared. A read timeout or an IO error
        /// returns false. Otherwise it returns true, including after a stop, so callers check the
        /// content of line rather than the result.
        /// </summary>
        private bool WaitForMacroCommandToFinish(SerialPort port, out string line)
        {
            line = "";
            try
            {
                //blocking read as some macros could be taking too long
                do
                {
                    line = line + ((char)port.ReadChar());
                    Thread.Sleep(50);
                } while (!line.Contains("Switching to bootloader OK") && _cont);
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

        //Gets status of last command processed.

        private Eth2Status GetStatus(SerialPort port)
        {
            // Up to five attempts. A missing ack, a timeout or an IO error moves to the next
            // attempt. Any attempt that completes returns at once, with Unknown_cmd if the reply
            // was not accepted.
            Eth2Status retVal = Eth2Status.Unknown_cmd;
            for (int a = 5; a > 0 && _cont; a--)
            {
                try
                {
                    //Writes out command;
                    byte[] message = StellarisPacket.GetStatusPacket();
                    port.Write(message, 0, message.Length);
                    if (!this.GetAck(port))
                        continue;

                    List<byte> packet = new List<byte>();
                    byte leadingByte = 0;
                    // leadingByte stays 0 here, so zero bytes are dropped and the loop keeps the
                    // first three non-zero bytes. A timeout during these reads ends the current
                    // attempt.
                    do
                    {
                        byte tmp = (byte)port.ReadByte();
                        if(tmp != 0 || leadingByte != 0)
                            packet.Add(tmp);
                    }   while(packet.Count < 3);

                    // The reply is accepted when its second and third bytes match or its first
                    // byte is 3, and the third byte is then taken as the status. In both branches
                    // one Ack byte is written back to the module.
                    if (packet[1] == packet[2] || packet[0] == 0x3)
                    {
                        port.Write(StellarisPacket.GetAckPacket(), 0, 1);
                        retVal = (Eth2Status)packet[2];
                    }
                    else
                    {
                        port.Write(StellarisPacket.GetAckPacket(), 0, 1);
                    }
                }
                catch (TimeoutException) { continue; }
                catch (System.IO.IOException) { continue; }
                return retVal;
            }
            return Eth2Status.Unknown_cmd;
        }

        /// <summary>
        /// Sends the reset packet up to five times and stops early when the module answers with Ack
        /// or when _cont is cleared. It returns true only on an Ack.
        /// </summary>
        private bool Reset(SerialPort port)
        {
            for (int a = 5; a > 0 && _cont; a--)
            {
                try
                {
                    //Writes out reset command, goes back to main firmware.
                    byte[] message = StellarisPacket.GetResetPacket();

                    port.Write(message, 0, message.Length);
                    if (this.GetAck(port))
                        return true;
                
                }
                catch (System.IO.IOException)
                {
                    continue;
                }
                catch (TimeoutException)
                {
                    continue;
                }
            }
            return false;
        }

        /// <summary>
        /// Skips zero bytes, then compares the first non-zero byte with the Ack command value. A
        /// timeout or an IO error returns false, which callers treat like a missing ack.
        /// </summary>
        private bool GetAck(SerialPort port)
        {
            //Gets a single byte for ack.

            try
            {
                byte value;
                do
                {
                    value = (byte)port.ReadByte();
                } while (value == 0); //Clears out packets with 100% chance of being garbage.
                if (value == (byte)StellarisCommand.Ack) return true;
                return false;
            }
            catch (System.IO.IOException)
            {
            }
            catch (TimeoutException)
            {
            }
            Console.WriteLine();
            return false;
        }

        private bool UploadProgram(SerialPort port)
        {
            //Attempts to load .bin flashheader into _file

            if (!String.IsNullOrEmpty(_filePath))
            {
                try
                {
                    // Open failures other than IOException and UnauthorizedAccessException are not
                    // caught here. They reach the catch blocks in ProgramProc or leave the worker
                    // thread.
                    using (FileStream MyFile = new FileStream(_filePath, FileMode.Open, FileAccess.Read))
                    {
                        // BinaryReader reads on until every byte has arrived.
                        _file = new BinaryReader(MyFile).ReadBytes((int)MyFile.Length);
                    }
                }
                catch (System.IO.IOException)
                {
                    return false;
                }
                catch (System.UnauthorizedAccessException)
                {
                    return false;
                }
            }

            // With no file there is nothing to send.
            if (_file == null)
            {
                return false;
            }

            // Both buffers are discarded before the download packet, so bytes left over from the
            // bootloader switch are not read as its ack.
            port.DiscardInBuffer();
            port.DiscardOutBuffer();
            //Wait 1/10 sec
            System.Threading.Thread.Sleep(100);

            byte[] message = StellarisPacket.GetDownloadPacket(0, _file.Length);
            // Resent until it is acknowledged or the run is stopped.
            do
            {
                port.Write(message, 0, message.Length);
            } while (!this.GetAck(port) && _cont);


            // No data is sent unless the module reports Success for the download packet.
            if (this.GetStatus(port) == Eth2Status.Success)
            {
                int sent = 0;
                int step = 0;
                // total counts whole 76-byte chunks, for the time left. Progress is the share of
                // the file's bytes acknowledged so far.
                int total = _file.Length / 76;

                DateTime startTime = DateTime.Now;

                try
                {
                    while (sent < _file.Length && _cont)
                    {
                        // The last chunk may be shorter: a 200-byte file goes out as 76, 76 and
                        // then 48 bytes.
                        int length = Math.Min(76, _file.Length - sent);
                        byte[] chunk = new byte[length];
                        Array.Copy(_file, sent, chunk, 0, length);

                        message = StellarisPacket.GetSendPacket(chunk);
                        int a = 5;

                        bool success = false;

                        // Each chunk gets up to five sends, and a send counts only when it is
                        // acked and GetStatus returns Success. After five failed sends the whole
                        // upload fails. This retry loop does not check _cont.
                        for (; a > 0 && !success; a--)
                        {
                            port.Write(message, 0, message.Length);
                            if (GetAck(port))
                            {
                                if (this.GetStatus(port) == Eth2Status.Success)
                                {
                                    success = true;
                                }
                                else
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                continue;
                            }
                        }
                        if (!success) { return false; }


                        //For Status Display

                        sent += length;
                        step++;

                        // For a 760-byte file, after 4 chunks sent is 304, so Progress is 100.0 /
                        // 760 * 304 = 40.
                        this.Progress = 100.0 / _file.Length * sent;
                        TimeSpan elapsed = DateTime.Now - startTime;
                        TimeSpan timePerChunk = TimeSpan.FromMilliseconds(elapsed.TotalMilliseconds / step);
                        // For a 760-byte file total is 10. If step 4 is reached after 2000 ms,
                        // timePerChunk is 500 ms and timeLeft is (10 + 1 - 4) * 500 = 3500 ms.
                        TimeSpan timeLeft = TimeSpan.FromMilliseconds((total + 1 - step) * timePerChunk.TotalMilliseconds);
                        String sendText = "Sending File";
                        for (int x = 0; x < 3; x++)
                        {
                            // (step % 54) / 18 cycles through 0, 1 and 2, changing every 18
                            // chunks, so the text shows zero to two dots padded to three
                            // characters. For example, step 20 gives one dot and two spaces.
                            if (x < (step % 54) / 18)
                                sendText += ".";
                            else
                                sendText += " ";

                        }

                        // Only the hours, minutes and seconds components are shown; any whole days
                        // are not.
                        TimeLeftStr = String.Format("{0:D2}:{1:D2}:{2:D2}",
                                                             timeLeft.Hours,
                                                             timeLeft.Minutes,
                                                             timeLeft.Seconds);
                        Status = sendText;

                    }
                    return true;

                }
                catch (TimeoutException)
                {
                }
                catch (System.IO.IOException)
                {
                }
            }
            // Reached when the download packet's status is not Success, or when a timeout or IO
            // error breaks off the transfer.
            return false;
        }

        private bool InitBoot(SerialPort port)
        {
            DateTime tm;
            // The 15 s timeout bounds each single character read while waiting for the bootloader
            // message, not the whole wait.
            port.ReadTimeout = 15000;
            bool tryAgain = true;
            while (tryAgain && _cont)
            {
                try
                {
                    // The port is closed first because SerialPort does not allow PortName to
                    // change while it is open. Each attempt therefore starts from a fresh open.
                    if (port.IsOpen)
                    {
                        port.Close();
                    }

                    tm = DateTime.Now;
                    Trace.WriteLine(tm);

                    port.BaudRate = 115200;
                    port.StopBits = StopBits.One;
                    port.PortName = _portName;
                    port.Parity = Parity.None;
                    port.DataBits = 8;
                    port.Open();

                    port.DiscardInBuffer();
                    port.DiscardOutBuffer();
                    //Wait 5 sec
                    System.Threading.Thread.Sleep(5000);

                    Trace.WriteLine((DateTime.Now - tm).TotalMilliseconds);

                    tm = DateTime.Now;
                    // With NewLine set to "\r" in ProgramProc, the command goes out ending in a
                    // carriage return only.
                    port.WriteLine("upgrade");
                    Trace.WriteLine((DateTime.Now - tm).TotalMilliseconds);

                    tm = DateTime.Now;

                    string line;
                    // this is a blocking call that waits until the module switches to the bootloader
                    WaitForMacroCommandToFinish(port, out line);

                    Trace.WriteLine((DateTime.Now - tm).TotalMilliseconds);

                    tm = DateTime.Now;

                    Trace.WriteLine(line);

                    if (line.Contains("Switching to bootloader OK"))
                    {
                        return true;
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Open throws this when the port cannot be opened, and the method gives up
                    // without offering a retry.
                    MessageBox.Show("Port already in use.", "Initialization Process Failed.");
                    return false;
                }
                catch (TimeoutException)
                {
                }
                catch (System.IO.IOException)
                {
                }

                // After a timeout, an IO error or a missing bootloader message, the user is asked
                // whether to retry, and No ends the loop. After Stop no prompt is shown, and the
                // loop ends through _cont.
                if (_cont && MessageBoxResult.No == MessageBox.Show("Initialization Process Failed. Retry?", "Initialization Process Failed.", MessageBoxButton.YesNo))
                {
                    tryAgain = false;
                }
            }
            return false;
        }

        private void ProgramProc()
        {
            // CanStop stays false for the whole sequence and is set back to true at every exit.
            CanStop = false;

            //before we start with the actual debug dialog, we close and reopen the port by fools
            try
            {
                // Any exception from this call is ignored, so port problems are reported later by
                // the open in InitBoot.
                SerialPortFixer.Execute(this._portName);
            }
            catch (Exception)
            {
                //do nothing
                //if we cannot open the port for reading/writing, we might get this exception
                //and in this case, we should just pass on and attampt and real program to fail with the real port
            }


            bool retVal = true;
            // StatusCode stays -1 unless the reset succeeds, so any failure or stop leaves -1.
            this.StatusCode = -1;
            try
            {
                using (SerialPort port = new SerialPort())
                {
                    this.Status = "Initializing Communication";
                    this.Indetermined = true;
                    port.NewLine = "\r";

                    //Initialize port for flashing
                    //Catches various port issues, and rejects anything not a Eth2.

                    retVal = InitBoot(port);

                    // The failure message appears only when the run was not stopped, so a stop
                    // keeps "Stopping..." on screen.
                    if (!retVal && _cont)
                    {
                        this.Status = "Initialization failed";
                        this.Progress = 0;
                    }

                    if (retVal && _cont)
                    {
                        // Each later step runs only if the step before it succeeded and _cont is
                        // still set.
                        System.Threading.Thread.Sleep(1000); //Wait for Eth2 to finish rebooting.

                        this.Progress = 0;
                        this.Indetermined = false;

                        this.Status = "Uploading new firmware";
                        retVal = UploadProgram(port);

                        if (!retVal && _cont)
                        {
                            this.Status = "Failed to upload new firmware";
                            this.Progress = 0;
                        }
                    }

                    if (retVal && _cont)
                    {
                        System.Threading.Thread.Sleep(1000);//Waits for Eth2 to process.

                        this.Indetermined = true;

                        this.Status = "Resetting module";

                        retVal = this.Reset(port);

                        if (!retVal && _cont)
                        {
                            this.Status = "Failed to reset module";
                            this.Progress = 0;
                        }
                        // This check ignores _cont, so a reset that succeeds is still reported as
                        // complete after Stop.
                        if (retVal)
                        {
                            this.Status = "Operation complete. Reset your module";
                            this.StatusCode = 0;
                        }
                    }
                }
            }
            catch (System.IO.IOException)
            {
                this.Status = "Error on port!";
                this.Progress = 0;
            }
            catch (TimeoutException)
            {
                this.Status = "Error on port!";
                this.Progress = 0;
            }
            catch (ThreadAbortException)
            {
                // On abort the thread clears its own reference and returns without setting IsDone
                // or waiting in the loop below.
                _workThread = null;
                this.CanStop = true;
                return;
            }

            this.CanStop = true;
            this.IsDone = true;
            // Full on success, empty after a failure or a stop.
            this.Progress = this.StatusCode == 0 ? 100 : 0;
            // The finished worker stays alive until Continue is cleared, and only then clears
            // _workThread and IsRunning.
            while (this.Continue)
            {
                System.Threading.Thread.Sleep(50);
            }
            _workThread = null;
            this.IsRunning = false;
        }

        /// <summary>
        /// _cont is reset before the new thread starts, so an earlier Stop does not end this run at
        /// once. A worker that Stop left still finishing is waited for first, so that it cannot
        /// resume.
        /// </summary>
        public void Run(String portName)
        {
            if (_stoppedThread != null)
            {
                // Join blocks the caller until the stopped worker has left its loops. If that
                // worker has already ended, Join returns at once.
                _stoppedThread.Join();
            }
            _cont = true;
            this.IsDone = false;
            _portName = portName;
            _workThread = new Thread(new ThreadStart(this.ProgramProc));
            _workThread.Start();
            // IsRunning is raised after _workThread is set, so its getter then reads true.
            IsRunning = true;
        }

        public void RunDefault(string portName)
        {
             // empty
        }


        public void Stop()
        {
            // Without a running worker this does nothing. The worker is not joined here: it sees
            // _cont cleared at its next check, and Run joins it later.
            if (_workThread != null)
            {
                _cont = false;
                _stoppedThread = _workThread;
                _workThread = null;
                // "Stopping..." is shown only when the run has not finished yet, so a finished run
                // keeps its final message.
                if (!this.IsDone)
                {
                    this.Status = "Stopping...";
                }
            }
        }


        public void Cancel()
        {
            // empty
        }
    }
}
