/*
 * Drives a firmware download to a Rabbit target over a serial port on a worker thread, and reports
 * its state to a WPF window through change notifications. Run starts ProgramProc, which opens the
 * port at 2400 baud, streams coldload.bin as 3-byte triplets, sends pilot.bin with a header
 * handshake and a checksum reply, moves both ends to 115200 baud, sends flash parameters, writes
 * the program file in 128-byte packets and finally starts it. After pilot.bin, all traffic is
 * framed packets built by SendPacket and read by ReceivePacket, each guarded by the two running
 * sums of DoChecksum. The worker sets the status, progress and flag properties under a lock, and
 * the change is announced on the UI thread through the window's Dispatcher. Stop clears the shared
 * _cont flag that the transfer loops and steps check; after finishing, the worker keeps waiting
 * until that flag is cleared.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;

namespace FlashProgrammer
{
    ///<summary>
    /// This class programs a Rabbit target over a serial port.
    ///</summary>
 
    class ProcessorRABBIT : IProcessor, System.ComponentModel.INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Members
        /// <summary>
        /// Most setters below post this event through the parent window's Dispatcher, so handlers
        /// run on the UI thread even though the worker thread changes the values; the IsRunning
        /// setter raises it directly on the calling thread.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler  PropertyChanged;

        /// <summary>
        /// Delegate type that lets NotifyPropertyChanged be queued with a property name through
        /// Dispatcher.BeginInvoke.
        /// </summary>
        public delegate void NotifyDelegate(string info);
        protected void NotifyPropertyChanged(String info)
        {
            if(PropertyChanged != null) 
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(info));
            }
        }
        #endregion

        #region Private Member Variables
        private string _status;
        private double _progress;
        /// <summary>
        /// Thread running ProgramProc; null when no run is active. Stop detaches it, and
        /// ProgramProc clears it on exit.
        /// </summary>
        private Thread _workThread;
        /// <summary>
        /// Worker that Stop detached; Run joins it before starting another, so two workers never
        /// share the port or the packet buffers.
        /// </summary>
        private Thread _stoppedThread;
        /// <summary>
        /// Window whose Dispatcher carries every queued property notification.
        /// </summary>
        private MainWindow _parent;
        private bool _indetermined;
        private string _filePath;
        private bool _done;
        /// <summary>
        /// Body of the most recent frame read by ReceivePacket, replaced on each call;
        /// ReadBoardInfo decodes it.
        /// </summary>
        private byte[] _rxBody;
        /// <summary>
        /// -1 while a run is in progress or after it failed; 0 only after StartBios succeeds.
        /// </summary>
        private int _statusCode;
        private bool _canCancel;
        private bool _canStop = true;
        private string _timeLeftStr = "";
        private string _portName = "COM1";
        /// <summary>
        /// Cancellation flag shared by the UI thread (Run, Stop) and the worker; the transfer loops
        /// test it between bytes or packets, and the steps test it between each other.
        /// </summary>
        private bool _cont = true;
        private ColdLoadFile _coldLoadFile = new ColdLoadFile();
        private PilotFile _pilotFile = new PilotFile();
        private ProgramFile _programFile = new ProgramFile();
        /// <summary>
        /// Receive and transmit frame buffers reused by every packet: ReceivePacket fills _rxPacket
        /// from index 0, DoEscapeBytes fills _txPacket, and SendPacket writes its first size bytes.
        /// </summary>
        private byte[] _rxPacket = new byte[65584];
        private byte[] _txPacket = new byte[65584];
        /// <summary>
        /// Parallel lists: entry n of _descriptionList labels entry n of _valueList, so both must
        /// always get the same number of adds.
        /// </summary>
        private ObservableCollection<string> _descriptionList = new ObservableCollection<string>();
        private ObservableCollection<string> _valueList = new ObservableCollection<string>();
        #endregion

        #region Public Member Variables
        /// <summary>
        /// Loads coldload.bin and pilot.bin from a RABBIT folder beside the executable and the
        /// program image from filePath, then builds the info rows; whether each load worked is read
        /// afterwards from FilePresent by FillDescriptionValues and ProgramProc.
        /// </summary>
        public ProcessorRABBIT(MainWindow parent,string filePath)
        {
            _parent = parent;
            _filePath = filePath;
            string mypath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            _coldLoadFile.Load(mypath + "\\RABBIT\\coldload.bin");
            _pilotFile.Load(mypath + "\\RABBIT\\pilot.bin");
            _programFile.Load(_filePath);
            FillDescriptionValues();
        }

        public ProcessorType ProcessorType
        {
            get
            {
                return ProcessorType.RABBIT;
            }
        }

        /// <summary>
        /// Rebuilds the two lists as five aligned rows: processor name, a blank spacer, coldload
        /// status, a spacer, and pilot status; the program file has no row.
        /// </summary>
        private void FillDescriptionValues()
        {
            _descriptionList.Clear();
            _valueList.Clear();

            _descriptionList.Add("Processor");
            _valueList.Add("RABBIT");

            _descriptionList.Add("");
            _valueList.Add("");

            _descriptionList.Add("Coldload file");
            if (_coldLoadFile.FilePresent == true)
            {
                _valueList.Add("OK");
            }
            else
            {
                _valueList.Add("Not Present!");
            }

            _descriptionList.Add("");
            _valueList.Add("");

            _descriptionList.Add("Pilot file");
            if (_pilotFile.FilePresent == true)
            {
                _valueList.Add("OK");
            }
            else
            {
                _valueList.Add("Not Present!");
            }
        }

        /// <summary>
        /// Reads and writes take a lock on this object; the setter queues the notification
        /// asynchronously, so the worker never waits for the UI, and a reader may see the new value
        /// before handlers have run.
        /// </summary>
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

        /// <summary>
        /// Text for the current step or failure; the worker sets it at each step and on each
        /// failure.
        /// </summary>
        public string Status
        {
            set
            {
                lock (this)
                {
                    _status = value;
                }
                _parent.Dispatcher.BeginInvoke(new NotifyDelegate(NotifyPropertyChanged), "Status");
            }
            get
            {
                string retVal;
                lock (this)
                {
                    retVal = _status;
                }
                return retVal;
            }
        }

        /// <summary>
        /// Percentage from 0 to 100, or -1 meaning no measurable progress.
        /// </summary>
        public double Progress
        {
            set
            {
                lock (this)
                {
                    _progress = (double)value;
                    // -1 switches Indetermined on and any other value switches it off; for
                    // example, SendPilotBios sets -1 once the pilot checksum matches, covering the
                    // baud change that follows. The Indetermined setter takes the same lock again,
                    // which is allowed because Monitor locks are reentrant for the owning thread.
                    if(value == -1)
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
            get
            {
                double retVal;
                lock (this)
                {
                    retVal = _progress;
                }
                return retVal;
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

        /// <summary>
        /// Remaining-time estimate as hh:mm:ss, produced by the transfer loops from their average
        /// time per unit so far.
        /// </summary>
        public string TimeLeftStr
        {
            set
            {
                lock (this)
                {
                    _timeLeftStr = value;
                }
                _parent.Dispatcher.BeginInvoke(new NotifyDelegate(NotifyPropertyChanged), "TimeLeftStr");
            }
            get
            {
                string retVal;
                lock (this)
                {
                    retVal = _timeLeftStr;
                }
                return retVal;
            }
        }

        public bool Indetermined
        {
            set
            {
                lock (this)
                {
                    _indetermined = value;
                }
                _parent.Dispatcher.BeginInvoke(new NotifyDelegate(NotifyPropertyChanged), "Indetermined");
            }
            get
            {
                bool retVal;
                lock (this)
                {
                    retVal = _indetermined;
                }
                return retVal;
            }
        }

        /// <summary>
        /// Wraps _cont; ProgramProc polls this after it finishes. Stop writes the field directly,
        /// so clearing it there raises no Continue notification.
        /// </summary>
        public bool Continue
        {
            set
            {
                lock (this)
                {
                    _cont = value;
                }
                _parent.Dispatcher.BeginInvoke(new NotifyDelegate(NotifyPropertyChanged), "Continue");
            }
            get
            {
                bool retVal;
                lock (this)
                {
                    retVal = _cont;
                } 
                return retVal;
            }
        }

        /// <summary>
        /// Set false by Run and true by ProgramProc when its work ends, whether it passed or
        /// failed; Stop reads it to decide whether to show "Stopping...".
        /// </summary>
        public bool IsDone
        {
            set
            {
                lock(this)
                {
                    _done = value;
                }
                _parent.Dispatcher.BeginInvoke(new NotifyDelegate(NotifyPropertyChanged), "IsDone");
            }
            get
            {
                bool retVal;
                lock (this)
                {
                    retVal = _done;
                }
                return retVal;
            }
        }

        /// <summary>
        /// Setter is private: ProgramProc sets -1 at the start and 0 after StartBios succeeds.
        /// </summary>
        public int StatusCode {
          private  set
            {
                lock (this)
                {
                    _statusCode = value;
                }
                _parent.Dispatcher.BeginInvoke(new NotifyDelegate(NotifyPropertyChanged), "StatusCode");
            }
            get
            {
                int retVal;
                lock (this)
                {
                    retVal = _statusCode;
                }
                return retVal;
            }
        }

        /// <summary>
        /// Getter reports whether a worker is attached; the setter ignores the value and only
        /// raises the notification, so an assignment just makes bindings read the getter again.
        /// </summary>
        public bool IsRunning {
            set {
                NotifyPropertyChanged("IsRunning");
            }
            get {
                return _workThread != null;
            }
        }

      

      
        #endregion

        #region Private Functions

        /// <summary>
        /// Drops to 2400 baud, holds RTS, raises DTR for half a second and lowers it for another
        /// half second, then writes the three-byte sequence. Any exception from the port becomes
        /// false, so SendColdLoader reports the failure instead of ProgramProc's port handlers.
        /// </summary>
        private bool ColdBootReset(SerialPort port)
        {
            try
            {
                byte[] resetString = new byte[3] { 0x80, 0x50, 0x40 };
                port.BaudRate = 2400;
                //reset again
                port.DtrEnable = true;
                port.RtsEnable = true;
                Thread.Sleep(500);
                port.DtrEnable = false;
                Thread.Sleep(500);
                port.Write(resetString, 0, 3);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// After the reset, sends the opening three-byte sequence and samples DSR, then streams
        /// coldload triplets one byte at a time until the triplet 80 24 80 turns up. At that marker
        /// it sends the closing sequence, samples DSR again and then sends the marker itself.
        /// Success needs the two DSR samples to differ and no Stop.
        /// </summary>
        private bool SendColdLoader(SerialPort port)
        {
            bool pass1, pass2;
            pass2 = false;

            byte[] activeByteString = new byte[3] { 0x80, 0x0E, 0x20 };
            byte[] stopByteString = new byte[3] { 0x80, 0x0E, 0x30 };
            
            Status = "Uploading coldload.bin";
            
            Progress = 0.0f;
            // Stale bytes in either direction are dropped before the reset sequence.
            port.DiscardInBuffer();
            port.DiscardOutBuffer();
            if(ColdBootReset(port) == false)
            {
                return false;
            }
            Thread.Sleep(100);

            SendByte(activeByteString[0], port);
            SendByte(activeByteString[1], port);
            SendByte(activeByteString[2], port);
            Thread.Sleep(30);


            // First DSR sample, taken 30 ms after the opening sequence; compared with pass2 at the
            // end.
            pass1 = port.DsrHolding;
            // Total triplet count, used only for the progress and time-left figures.
            int count = _coldLoadFile.GetTripleCount();
            DateTime start = DateTime.Now;
            double i = 0;
            byte[] buffer = null;
            while ((buffer = _coldLoadFile.GetNextTriplet()) != null && _cont)
            {
                // End marker: the closing sequence goes out before this triplet, not after it.
                if (buffer[0] == 0x80 && buffer[1] == 0x24 && buffer[2] == 0x80)
                {
                    //sleep before checking DSR
                    Thread.Sleep(50);
                    SendByte(stopByteString[0], port);
                    SendByte(stopByteString[1], port);
                    SendByte(stopByteString[2], port);
                    Thread.Sleep(100);
                    pass2 = port.DsrHolding;
                    break;
                }
                else
                {
                    SendByte(buffer[0], port);
                    SendByte(buffer[1], port);
                    SendByte(buffer[2], port);
                }

                i = i + 1;
                // Example: count 300 and i 100 after 2000 ms give progress 33.3, an average of 20
                // ms per triplet and 200 × 20 = 4000 ms left, shown as "00:00:04".
                Progress = (100.0 / count) * i;

                TimeSpan totalsofar = DateTime.Now - start;
                TimeSpan avgTrip = TimeSpan.FromMilliseconds(totalsofar.TotalMilliseconds / i);
                TimeSpan timeleft = TimeSpan.FromMilliseconds((count - i) * avgTrip.TotalMilliseconds);

                TimeLeftStr = string.Format("{0:D2}:{1:D2}:{2:D2}", timeleft.Hours, timeleft.Minutes, timeleft.Seconds);

      
                //let other stuff have some processor time
                System.Threading.Thread.Sleep(0);

            }
            
            // A file without the end marker leaves no triplet: the stop sequence was never sent.
            if (buffer == null)
            {
                return false;
            }

            // On the normal path buffer still holds the marker triplet, which is sent only after
            // the closing sequence and the second DSR sample.
            SendByte(buffer[0], port);
            SendByte(buffer[1], port);
            SendByte(buffer[2], port);

            Thread.Sleep(250);
           // Equal samples mean DSR did not change across the load, which counts as failure; a
           // Stop also fails the step.
           if ((pass1 == pass2) || _cont == false)
            {   
                return false;
            }

            return true;
        }

        /// <summary>
        /// Polls every millisecond until one more byte fits in the port's output buffer
        /// (BytesToWrite + 1 ≤ WriteBufferSize), then writes it, so the byte pace follows how fast
        /// the driver drains the buffer.
        /// </summary>
        private void SendByte(byte b, SerialPort port)
        {
            while (port.BytesToWrite + 1 > port.WriteBufferSize)
            {
                System.Threading.Thread.Sleep(1);
            }

            byte[] tmp = new byte[] { b };
            port.Write(tmp, 0, 1);
        }

        /// <summary>
        /// Reopens the port at 57600 baud with DTR low and RTS high, sends the pilot header and
        /// expects its checksum byte back, acknowledges with 0xCC, sends the pilot body and
        /// compares the target's two-byte checksum with its own. It then moves both ends to 115200
        /// baud and exchanges flash parameters. Returns false on a mismatch, a failed reply or
        /// Stop; read timeouts throw to ProgramProc.
        /// </summary>
        private bool SendPilotBios(SerialPort port)
        {

            Status = "Uploading pilot.bin";
            port.BaudRate = 57600;
            port.DtrEnable = false;
            port.RtsEnable = true;
            port.Close();
            port.Open();
            port.DiscardOutBuffer();
            port.DiscardInBuffer();

            // The header goes out one byte per Write call.
            for (int i = 0; i < _pilotFile.HeaderBuffer.Length; i++)
            {
                port.Write(_pilotFile.HeaderBuffer, i, 1);
            }
            byte rxByte, txByte;
            port.ReadTimeout = 5000;
            // Blocks for up to 5 s; silence throws TimeoutException.
            rxByte = (byte)port.ReadByte();
            if (_pilotFile.Header._checksum != rxByte)
            {
                return false;
            }
            txByte = 0xCC;
            port.Write(new byte[1] { txByte }, 0, 1);


            


            // Seed for the pilot body checksum.
            ushort checkSumResp = 0xCCCC;

            // The body sent is _size - 1 bytes long.
            byte[] buffer = new byte[_pilotFile.Header._size - 1];

            // The body starts right after the first 0xCC byte in FileBuffer; everything up to that
            // byte is skipped. Example: 0xCC at index 10 and _size 5 make buffer take indices 11
            // to 14, and indices past the end of the file become zero.
            int pos = 0;
            rxByte = _pilotFile.FileBuffer[pos];
            while (rxByte != 0xCC)
            {
                pos++;
                rxByte = _pilotFile.FileBuffer[pos];
            }
            for (int i = 0; i < _pilotFile.Header._size - 1; i++)
            {
                pos++;

                if (pos < _pilotFile.FileBuffer.Length)
                {
                    rxByte = _pilotFile.FileBuffer[pos];
                }
                else
                {
                    rxByte = 0x00;
                }
                buffer[i] = rxByte;

            }

            DateTime start = DateTime.Now;
            // One byte per Write, with Stop checked before each byte.
            for (int i = 0; i < _pilotFile.Header._size - 1 && _cont == true; )
            {
                port.Write(buffer, i, 1);
                System.Threading.Thread.Sleep(0);
                i = i + 1;
                // Progress divides by _size while only _size - 1 bytes go out, so with _size 1000
                // the loop ends at 99.9.
                Progress = (100.0 / _pilotFile.Header._size) * i;

                TimeSpan totalsofar = DateTime.Now - start;
                TimeSpan avgTrip = TimeSpan.FromMilliseconds(totalsofar.TotalMilliseconds / i);
                TimeSpan timeleft = TimeSpan.FromMilliseconds((_pilotFile.Header._size - i) * avgTrip.TotalMilliseconds);

                TimeLeftStr = string.Format("{0:D2}:{1:D2}:{2:D2}", timeleft.Hours, timeleft.Minutes, timeleft.Seconds);
            }
            if(_cont == false)
            {
                return false;
            }

            port.ReadTimeout = 5000;
            System.Threading.Thread.Sleep(250);
            byte[] checkSumArray = new byte[2];

            // Two bytes; BitConverter reads them in the machine's byte order, low byte first on
            // little-endian hardware.
            ReadExactly(port, checkSumArray, 0, 2);
            ushort target = BitConverter.ToUInt16(checkSumArray, 0);
            // The local sum covers exactly the bytes sent, zero padding included.
            DoChecksum(buffer, ref checkSumResp);
            if (target != checkSumResp)
            {
                
                return false;
            }


            Progress = -1;
            port.DiscardInBuffer();
            port.DiscardOutBuffer();
            Thread.Sleep(50);
            // The baud-change request goes out at 57600, and its reply is read at 57600 too; the
            // host switches to 115200 only after a valid reply.
            ChangeBaudrateRabbit(port, 115200);
            Thread.Sleep(50);
            if (ReceivePacket(port) == true)
            {
                port.BaudRate = 115200;
            }
            else
            {
                return false;
            }
            // GetFlashParameters returns nothing, so this step succeeds once the baud change is
            // acknowledged; a read timeout inside it still throws to ProgramProc.
            Thread.Sleep(1000);
            GetFlashParameters(port);
            Thread.Sleep(1000);


            return true;
        }

        /// <summary>
        /// Builds the wire frame in _txPacket: header[0] unchanged, the rest of the header, a body
        /// whose length comes from header bytes 5 and 6, then the checksum low byte first. Every
        /// later 0x7E or 0x7D becomes 0x7D followed by the byte XOR 0x20 (7E → 7D 5E, 7D → 7D 5D),
        /// so the only bare 0x7E is the leading one. Returns the bytes written; a body [01 7E]
        /// becomes 01 7D 5E.
        /// </summary>
        private UInt32 DoEscapeBytes(byte[] body, byte[] header, ushort totalChSum)
        { 
            UInt32 size = 0;
            UInt16 bodySize = 0;

            _txPacket[size++] = header[0];


            for (int x = 1; x < header.Length; x++)
            {
                if (header[x] == 0x7e)
                {
                    _txPacket[size++] = 0x7d;
                    _txPacket[size++] = (byte)(header[x] ^ 0x20);
                }
                else if (header[x] == 0x7d)
                {
                    _txPacket[size++] = 0x7d;
                    _txPacket[size++] = (byte)(header[x] ^ 0x20);
                }
                else
                {
                    _txPacket[size++] = header[x];
                }
            }

            
            // Little-endian length from the header; body must hold at least that many bytes.
            bodySize = (UInt16)(header[5] + (header[6] << 8));

            for (int x = 0; x < bodySize; x++)
            {
                if (body[x] == 0x7e)
                {
                    _txPacket[size++] = 0x7d;
                    _txPacket[size++] = (byte)(body[x] ^ 0x20);
                }
                else if (body[x] == 0x7d)
                {
                    _txPacket[size++] = 0x7d;
                    _txPacket[size++] = (byte)(body[x] ^ 0x20);
                }
                else
                {
                    _txPacket[size++] = body[x];
                }
            }

            byte[] checkSumArray = UShortToByteArray(totalChSum);

            // Do the footer processing.
            for (int x = 0; x < 2; x++)
            {
                if (checkSumArray[x] == 0x7e)
                {
                    _txPacket[size++] = 0x7d;
                    _txPacket[size++] = (byte)(checkSumArray[x] ^ 0x20);
                }
                else if (checkSumArray[x] == 0x7d)
                {
                    _txPacket[size++] = 0x7d;
                    _txPacket[size++] = (byte)(checkSumArray[x] ^ 0x20);
                }
                else
                {
                    _txPacket[size++] = checkSumArray[x];
                }
            }

            return size;
        }

        /// <summary>
        /// Little-endian: 0x1234 becomes [0x34, 0x12].
        /// </summary>
        private static byte[] UShortToByteArray(UInt16 value)
        {
            byte[] tmp = new byte[2];
            tmp[0] = (byte)value;
            tmp[1] = (byte)(value >> 8);
            return tmp;
        }

        /// <summary>
        /// Little-endian: 115200 = 0x0001C200 becomes [00 C2 01 00].
        /// </summary>
        private static byte[] IntToByteArray(int value)
        {
            byte[] tmp = new byte[4];
            tmp[0] = (byte)(value);
            tmp[1] = (byte)(value >> 8);
            tmp[2] = (byte)(value >> 16);
            tmp[3] = (byte)(value >> 24);
            return tmp;
        }

        /// <summary>
        /// Sends the new rate as a four-byte little-endian body in message type 0x06; no reply is
        /// read here, as SendPilotBios reads it.
        /// </summary>
        private void ChangeBaudrateRabbit(SerialPort port, int baud)
        {
            byte[] dataArr = IntToByteArray(baud);
            SendPacket(port, 0x00, 0x06, dataArr, 0);
        }

        /// <summary>
        /// Reads count bytes into buffer at offset, over as many reads as they take to arrive. A
        /// read timeout throws TimeoutException.
        /// </summary>
        private int ReadExactly(SerialPort port, byte[] buffer, int offset, int count)
        {
            // A single Read may return fewer bytes than asked for, so the loop accumulates until
            // count is reached; on return the result always equals count.
            int read = 0;
            while (read < count)
            {
                read += port.Read(buffer, offset + read, count - read);
            }
            return read;
        }

        /// <summary>
        /// Reads one frame: 9 header bytes, then the body whose length is in header bytes 5 and 6,
        /// then 2 checksum bytes. The body is kept in _rxBody for ReadBoardInfo. Incoming bytes are
        /// not unescaped here. Returns true when the header checksum and the frame checksum, both
        /// low byte first, match the ones computed here; a read timeout throws TimeoutException,
        /// which ProgramProc catches.
        /// </summary>
        private bool ReceivePacket(SerialPort port)
        {
            ushort checkSum = 0;
            ushort frameCheckSum = 0;
            ushort calcBodySize = 0;
            int bytesReceived = 0;
            port.ReadTimeout = 5000;

            bytesReceived += ReadExactly(port, _rxPacket, 0, 9);			// Read the header and first two bytes of body.

            // Header checksum bytes as sent, low byte first.
            byte first = _rxPacket[7];
            byte second = _rxPacket[8];
            

            checkSum = 0;
            byte[] bytesToChecksum = new byte[6];
            Array.Copy(_rxPacket, 1, bytesToChecksum, 0, 6);
            DoChecksum(bytesToChecksum, ref checkSum);

            // Little-endian body length: bytes 0x10 and 0x01 give 272.
            calcBodySize = (ushort)((_rxPacket[5] & 0x00FF) + (_rxPacket[6] << 8));

            bytesReceived += ReadExactly(port, _rxPacket, 9, calcBodySize);

            _rxBody = new byte[calcBodySize];
            Array.Copy(_rxPacket, 9, _rxBody, 0, calcBodySize);

            bytesReceived += ReadExactly(port, _rxPacket, 9 + calcBodySize, 2);
            
            // bytesReceived is now 11 plus the body length, so the last two bytes read are the
            // frame checksum.
            byte checkSum1 = _rxPacket[bytesReceived - 2];
            
            byte checkSum2 = _rxPacket[bytesReceived - 1];
            
            frameCheckSum = 0;
            // Covers header bytes 1 to 8 and the body, skipping the leading byte, the same span
            // SendPacket sums. Example: a 4-byte body gives bytesReceived 15, checksum bytes at 13
            // and 14, and a 12-byte span from index 1 to 12.
            byte[] tmp = new byte[bytesReceived - 3];
            Array.Copy(_rxPacket, 1, tmp, 0, bytesReceived - 3);
            DoChecksum(tmp, ref frameCheckSum);
            return checkSum == (first | (second << 8)) && frameCheckSum == (checkSum1 | (checkSum2 << 8));
        }

        /// <summary>
        /// Builds a 9-byte header: 0x7E, 2, 0, application type, message type, body length
        /// little-endian, and a checksum of bytes 1 to 6 little-endian. The frame checksum chains
        /// DoChecksum over header bytes 1 to 8 and then the body; DoEscapeBytes escapes the result,
        /// and the whole frame goes out in one Write. ReceivePacket checks the same two sums on
        /// replies.
        /// </summary>
        private void SendPacket(SerialPort port, byte ApplicationType, byte MessageType, byte[] buffer, uint address)
        {
            
            UInt32 size = 0;

            ushort totalChkSum = 0;
            byte numAddressBytes = 0;
            int txBodySize = buffer.Length;
            byte[] tmpBuff = null;


            // Message 0x03, as SendProgram uses it, prefixes the body with seven bytes: 0x00, the
            // data length little-endian, and the 32-bit address little-endian. Example: 128 bytes
            // at 0x80000 give 00 80 00 00 00 08 00 and a 135-byte body, so header bytes 5 and 6
            // are 0x87 and 0x00.
            if (MessageType == 0x03)
            {
                tmpBuff = new byte[buffer.Length + 7];
                tmpBuff[0] = 0x00;
                tmpBuff[1] = (byte)(txBodySize & 0x00FF);
                tmpBuff[2] = (byte)((txBodySize & 0xFF00) >> 8);
                tmpBuff[3] = (byte)(address & 0x000000FF);
                tmpBuff[4] = (byte)((address & 0x0000FF00) >> 8);
                tmpBuff[5] = (byte)((address & 0x00FF0000) >> 16);
                tmpBuff[6] = (byte)((address & 0xFF000000) >> 24);
                numAddressBytes = 7;
            }
            else
            {
                tmpBuff = new byte[buffer.Length];
            }

            txBodySize = txBodySize + numAddressBytes;

            byte[] txHd = new byte[9];	// Will hold the processed header once done.

            txHd[0] = 0x7e;
            txHd[1] = 2;
            txHd[2] = 0;
            txHd[3] = ApplicationType;
            txHd[4] = MessageType;
            txHd[5] = (byte)(txBodySize & 0x000000FF);
            txHd[6] = (byte)((txBodySize & 0x0000FF00) >> 8);

            txHd[7] = 0;
            txHd[8] = 0;

            byte[] tmp = new byte[6];
            Array.Copy(txHd, 1, tmp, 0, 6);

            DoChecksum(tmp, ref totalChkSum);
            txHd[7] = (byte)(totalChkSum & 0x00FF);
            txHd[8] = (byte)((totalChkSum & 0xFF00) >> 8);

            if (buffer != null)
            {
                // Caller data goes after the prefix; for other message types numAddressBytes is 0
                // and the whole buffer is copied as is.
                Array.Copy(buffer, 0, tmpBuff, numAddressBytes, txBodySize - numAddressBytes);
            }

            // calculate the total checksum value for the body and header

            ushort tmpChkSum = 0;
            // Block 1 check sum
            tmp = new byte[8]; // dont include the 7e
            Array.Copy(txHd, 1, tmp, 0, 8);
            DoChecksum(tmp, ref tmpChkSum);
            //chksum of body
            DoChecksum(tmpBuff, ref tmpChkSum);

            
            size = DoEscapeBytes(tmpBuff, txHd, tmpChkSum);

            port.Write(_txPacket, 0, (int)size);
        }

        /// <summary>
        /// Keeps two 8-bit sums with end-around carry: A adds each byte and B adds each new A, and
        /// a carry out of bit 7 is folded back in as +1. Both start from the incoming checksum (A
        /// high byte, B low byte) and are stored back, so calls chain across buffers. Example from
        /// 0 over [01 02]: A=1, B=1, then A=3, B=4, giving 0x0304; with carry, A=0xFF plus 0x02
        /// gives 0x101, then 0x102, masked to 0x02.
        /// </summary>
        private void DoChecksum(byte[] data, ref ushort checksum)
        {
            ushort onesComp = (ushort)(checksum >> 8);
            ushort twosComp = (ushort)(checksum & 0x00FF);

            for (int x = 0; x < data.Length; x++)
            {
                onesComp += data[x];						// Add the byte to one's comp complement.
                if ((onesComp & 0x100) > 0)	// If there is carry then add 1 at the bit 0.
                {
                    onesComp += 0x01;
                    onesComp &= 0x00FF;
                }
                twosComp = (ushort)(onesComp + twosComp);								// Add the two's complement.
                if ((twosComp & 0x100) > 0)	// If there is carry then add 1 at the bit 0.
                {
                    twosComp += 0x01;
                    twosComp &= 0x00FF;
                }
            }
            checksum = (ushort)((onesComp << 8) | twosComp);
        }

        /// <summary>
        /// The 8-byte body holds sector size, sector count, flash size and write mode, each
        /// little-endian, in message 0x0A. Returns true once a reply with valid checksums arrives,
        /// and false if Stop came first or the reply fails its checks.
        /// </summary>
        private bool SendFlashParameters(SerialPort port, ushort flashsize, ushort sectorsize, ushort numsectors, ushort writemode)
        {

            byte[] flashParams = new byte[8];
            Array.Copy(UShortToByteArray(sectorsize), 0, flashParams, 0, 2);
            Array.Copy(UShortToByteArray(numsectors), 0, flashParams, 2, 2);
            Array.Copy(UShortToByteArray(flashsize), 0, flashParams, 4, 2);
            Array.Copy(UShortToByteArray(writemode), 0, flashParams, 6, 2);

            port.DiscardOutBuffer();
            port.DiscardInBuffer();
            SendPacket(port, 0x00, 0x0A, flashParams, 0);
            if (_cont == false)
            {
                return false;
            }
            Thread.Sleep(50);
            if (ReceivePacket(port) == false)
            {
                return false;
            }

            return true;

        }


        /// <summary>
        /// Sends message 5 with application type 2 and a one-byte body of 2, then lowers DTR; no
        /// reply is read, so it returns true unless the write throws.
        /// </summary>
        private bool StartBios(SerialPort port)
        {
            byte[] flag = new byte[1] { 2 };
            SendPacket(port, 2, 5, flag,0);
            port.DtrEnable = false;
            return true;
        }

        /// <summary>
        /// Requests board info first, then sends the fixed parameter values below whatever the
        /// reply holds.
        /// </summary>
        private void GetFlashParameters(SerialPort port)
        {

            ushort flashId = GetFlashID(port);
            ushort flashSize, sectorSize, numSectors, writeMode;
            sectorSize = 0x0080;
            numSectors = 0x0800;
            flashSize = 0x0040;
            writeMode = 0x0002;

            SendFlashParameters(port, flashSize, sectorSize, numSectors, writeMode);

        }

        /// <summary>
        /// Wraps ReadBoardInfo and keeps only flashid, which stays 0 when the request fails.
        /// </summary>
        private ushort GetFlashID(SerialPort port)
        {
            SysIDBlockType IDBlock;
            byte div19200;
            ushort boardtype, flashid, cpuid;
            byte ramsize;
            ReadBoardInfo(port, out IDBlock, out boardtype, out ramsize, out flashid, out cpuid, out div19200);

            return flashid;
        }

        /// <summary>
        /// Sends message 0x04 with an empty body, waits 50 ms and reads the reply. The body is
        /// copied into a zero-filled 264-byte array so the fixed offsets stay in range for a short
        /// reply: a 4-byte body yields cpuid 0. flashid is bytes 0 and 1, ramsize byte 2, div19200
        /// byte 3, and cpuid the low 16 bits of bytes 4 to 7; all outputs stay zero on failure.
        /// </summary>
        private bool ReadBoardInfo(SerialPort port, out SysIDBlockType IDBlock, out ushort boardtype, out byte ramsize, out ushort flashid, out ushort cpuid, out byte div19200)
        {
            byte[] data = new byte[0];
            IDBlock = new SysIDBlockType();
            boardtype = 0;
            ramsize = 0;
            flashid = 0;
            div19200 = 0;
            cpuid = 0;

            port.DiscardOutBuffer();
            port.DiscardInBuffer();
            SendPacket(port, 0x00, 0x04, data, 0);
            if (_cont == false)
            {
                return false;
            }
            Thread.Sleep(50);
            if (ReceivePacket(port) == false)
            {
                return false;
            }

            data = new byte[264];
            Array.Copy(_rxBody, 0, data, 0, Math.Min(264, _rxBody.Length));

            boardtype = (ushort)IDBlock.productID;

            ramsize = data[2];

            flashid = BitConverter.ToUInt16(data, 0);

            div19200 = data[3];

            cpuid = (ushort)((BitConverter.ToUInt32(data, 4)) & 0x0000FFFF);
            return true;
        }

        /// <summary>
        /// Sends the program in 128-byte chunks at addresses counting up from 0x80000, each as a
        /// type 0x03 packet that must be answered before the next. It ends after the first chunk
        /// shorter than 128 bytes: a 300-byte file sends 128, 128 and 44 bytes, and a 256-byte file
        /// sends 128, 128 and then an empty chunk. A failed reply returns false, while a Stop ends
        /// the loop with true, and ProgramProc's own _cont check then skips StartBios.
        /// </summary>
        private bool SendProgram(SerialPort port)
        {
            UInt32 address = 0x80000;
            Status = "Uploading new firmware";
            DateTime start = DateTime.Now;
            int packetcount = 0;
        
            while(_cont == true)
            {

                int bytesToSend = Math.Min(128, (_programFile.FileBuffer.Length - (packetcount * 128)));
                byte[] data = new byte[bytesToSend];

                Array.Copy(_programFile.FileBuffer, packetcount * 128, data, 0, bytesToSend);
                 
                SendPacket(port, 0x00, 0x03, data, address);
                Thread.Sleep(20);
                if (ReceivePacket(port) == false)
                {
                    return false;
                }

                packetcount++;
                Progress = (100.0 / _programFile.FileBuffer.Length) * (packetcount * 128);

                TimeSpan totalsofar = DateTime.Now - start;
                TimeSpan avgTrip = TimeSpan.FromMilliseconds(totalsofar.TotalMilliseconds / packetcount);
                // Uses the integer quotient of file length by 128 as the total packet count.
                TimeSpan timeleft = TimeSpan.FromMilliseconds((((_programFile.FileBuffer.Length / 128) - packetcount)) * avgTrip.TotalMilliseconds);

                TimeLeftStr = string.Format("{0:D2}:{1:D2}:{2:D2}", timeleft.Hours, timeleft.Minutes, timeleft.Seconds);
                address = address + 128;
                if(bytesToSend < 128)
                {
                    break;
                }
                    
            }
            return true;
        }

        /// <summary>
        /// Opens the port named by _portName at 2400 baud, 8 data bits, no parity, one stop bit,
        /// closing it first if open. A port in use shows a message and returns false at once, while
        /// an IOException asks the user to retry and a No answer ends with false. Stop also ends
        /// the loop. The message boxes are shown from the worker thread.
        /// </summary>
        private bool InitBoot(SerialPort port)
        {
            port.ReadTimeout = 5000;
            bool passed = false;
            bool tryAgain = true;

            while (passed == false & tryAgain == true && _cont == true)
            {
                try
                {
                    if(port.IsOpen)
                    {
                        port.Close();
                    }
                    port.BaudRate = 2400;
                    port.StopBits = StopBits.One;
                    port.PortName = _portName;
                    port.Parity = Parity.None;
                    port.DataBits = 8;
                    port.Open();
                    passed = true;

                }
                catch (UnauthorizedAccessException)
                {
                    MessageBox.Show("Port already in use.","Initialization Process Failed.");
                    return false;
                }
                catch (IOException)
                {
                    passed = false;
                }

                if (passed == false && _cont == true)
                {
                    if (MessageBox.Show("Initialization Process Failed. Retry?", "Initialization Process Failed.", MessageBoxButton.YesNo) == MessageBoxResult.No)
                    {
                        tryAgain = false;
                    }
                }
            }
            return passed;
        }

        private void ProgramProc()
        {
            try 
            {
                // Any exception from SerialPortFixer is ignored and the run continues either way.
                SerialPortFixer.Execute(_portName);       
        
            }
            catch (Exception)
            {}
            bool pass = true;
            StatusCode = -1;
            try
            {
                // The first missing file sets its message and clears pass, so the later file
                // checks are skipped.
                if (_coldLoadFile.FilePresent == false && pass == true)
                {
                    Status = "Coldload.bin not found";
                    Progress = 0;
                    pass = false;
                }
                // Rewinds the coldload read position on every run, so a second Run streams the
                // triplets from the start.
                _coldLoadFile.ResetFilePos();
     
                if (_pilotFile.FilePresent == false && pass == true)
                {
                    Status = "Pilot.bin not found";
                    Progress = 0;
                    pass = false;
                }

                if (_programFile.FilePresent == false && pass == true)
                {
                    Status = "You have selected an invalid file";
                    Progress = 0;
                    pass = false;
                }

                try
                {
                    // The port is disposed when the steps finish or throw.
                    using (SerialPort port = new SerialPort())
                    {
                        port.NewLine = "\r";

                        // Each step runs only if every earlier one passed and no Stop came;
                        // failure texts are skipped after a Stop, leaving "Stopping..." in place.
                        if (pass == true && _cont == true)
                        {

                            Status = "Initializing Communication";
                            Indetermined = true;
                            pass = InitBoot(port);
                            if (pass == false  && _cont == true)
                            {
                                Status = "Initialization failed";
                                Progress = 0;
                            }
                        }

                        if (pass == true && _cont == true)
                        {
                            pass = SendColdLoader(port);
                            if (pass == false && _cont == true)
                            {
                                Status = "Failed to upload coldload.bin";
                                Progress = 0;
                            }
                                
                        }

                        if (pass == true && _cont == true)
                        {
                            pass = SendPilotBios(port);
                            if (pass == false && _cont == true)
                            {
                                Status = "Failed to upload pilot.bin";
                                Progress = 0;
                            }
                        }
                        if (pass == true && _cont == true)
                        {
                            pass = SendProgram(port);
                            if (pass == false && _cont == true)
                            {
                                Status = "Failed to upload new firmware";
                                Progress = 0;
                            }
                        }

                        if (pass == true && _cont == true)
                        {
                            Indetermined = true;
                            pass = StartBios(port);
                            if (pass == false && _cont == true)
                            {
                                Status = "Failed to start bios";
                                Progress = 0;
                            }
                            else
                            {
                                Status = "Operation complete";
                                StatusCode = 0;
                            }
                        
                        }
                    }
                }
                catch (IOException)
                {
                    // Read timeouts from ReadByte or ReadExactly and port I/O errors from any step
                    // end the run here with one message.
                    Status = "Error on port!";
                    Progress = 0;
                }
                catch (TimeoutException)
                {
                    Status = "Error on port!";
                    Progress = 0;
                }
            }
            catch (ThreadAbortException)
            {
                // An aborted worker detaches itself without setting IsDone or the final progress.
                _workThread = null;
                return;
            }
           
            IsDone = true;
            // Shows 100 only when StartBios succeeded, otherwise 0.
            Progress = StatusCode == 0 ? 100 : 0;
            // After finishing, the worker polls every 50 ms until Stop clears _cont, so
            // _workThread stays set and IsRunning stays true until then.
            while (Continue == true)
            {
                System.Threading.Thread.Sleep(50);
            }

            _workThread = null;
            IsRunning = false;
        }
        #endregion

        #region IProcessor Members

        /// <summary>
        /// _cont is reset before the thread starts, so a previous Stop does not cancel the new run.
        /// A worker that Stop left still finishing is waited for first, so that it cannot resume.
        /// </summary>
        public void Run(string portName)
        {
            // A stopped worker may still be inside a blocking read for up to its 5 s timeout, so
            // this Join can wait that long.
            if (_stoppedThread != null)
            {
                _stoppedThread.Join();
            }
            _cont = true;
            IsDone = false;
            _portName = portName;
            _workThread = new Thread(new ThreadStart(ProgramProc));
            _workThread.Start();
            // _workThread is already set, so bindings that re-read IsRunning now see true.
            IsRunning = true;
        }

        /// <summary>
        /// Does nothing for this processor.
        /// </summary>
        public void RunDefault(string portName)
        {
        }

        /// <summary>
        /// Clears _cont directly, hands the worker to _stoppedThread so the next Run can join it,
        /// and detaches it so IsRunning reads false at once. It has no effect when no worker is
        /// attached, and "Stopping..." appears only while the work has not finished.
        /// </summary>
        public void Stop()
        {
            if (_workThread != null)
            {
                _cont = false;
                _stoppedThread = _workThread;
                _workThread = null;
                if (IsDone == false)
                {
                    Status = "Stopping...";
                }
             }
        }

        /// <summary>
        /// Does nothing for this processor.
        /// </summary>
        public void Cancel()
        {
        }
        #endregion
    }
}
