using System;
using System.ComponentModel;
using System.IO.Ports;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using Microsoft.Win32;

namespace FlashProgrammer
{
   //***** Derived PROCESSOR - renesas UART
    internal class ProcessorR8C : IProcessor, INotifyPropertyChanged
    {
        //PROCESS VARIABLES
        private string _status;
        private double _progress;

        private bool _canStop = true;
        private string _timeLeftStr = "";

        private Thread _workThread;
        private Thread _stoppedThread;
        private MainWindow _parent;
        private bool _indetermined;
        private string _filePath;
        private bool _done;
        private string _portName = "COM1";

        //R8C Specific variables
        private bool _acceptedID;
        private bool _acceptedComm;
        private bool _cont = true;
        private ObservableCollection<string> _descriptionList = new ObservableCollection<string>();
        private ObservableCollection<string> _valueList = new ObservableCollection<string>();
        private MOTFile _file;
        private bool _canCancel;
        private int _statusCode;

        //DELEGATE DECLS
        public delegate void NotifyDelegate(string info);
        public event PropertyChangedEventHandler PropertyChanged;

        //CALLS DELEGATE
        protected void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        //few init parameters
        public ProcessorR8C(MainWindow parent, string filePath)
        {
            _parent = parent;
            _filePath = filePath;
            _file = new MOTFile();

            FillDescriptionValues();
        }

        //processortype property implementation
        public ProcessorType ProcessorType
        {
            get
            {
                return ProcessorType.R8C;
            }
        }

        /// <summary>
        /// The two lists are parallel: entry i of the description list belongs to entry i of the
        /// value list.
        /// </summary>
        private void FillDescriptionValues()
        {
            _descriptionList.Clear();
            _valueList.Clear();
            _descriptionList.Add("Processor");
            _valueList.Add("R8C");
        }

        //process property implementation
        public string Status
        {
            get
            {
                lock (this)
                {
                    return _status;
                }
            }
            set
            {
                // The worker thread writes these properties, so each value is stored under lock.
                // The change notice is posted with BeginInvoke, so the UI thread raises it and the
                // worker does not wait for the UI. The other properties follow the same pattern.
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
                lock (this)
                {
                    return _canStop;
                }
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
                lock (this)
                {
                    return _canCancel;
                }
            }
            set
            {
                lock (this)
                {
                    _canCancel = value;
                }
                _parent.Dispatcher.BeginInvoke(new NotifyDelegate(NotifyPropertyChanged),"CanCancel");
            }
        }

        public double Progress
        {
            get
            {
                lock (this)
                {
                    return _progress;
                }
            }
            set
            {
                //Make the bar indetermined if property is set to -1
                lock (this)
                {
                    _progress = value;

                    // -1 switches the bar to indeterminate, and any other value, including 0 and
                    // 100, makes it determinate. The nested lock taken by Indetermined is allowed
                    // because monitors are reentrant.
                    if (value == -1)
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

        public ObservableCollection<string> DescriptionList
        {

            get
            {
                return _descriptionList;
            }
        }

        public ObservableCollection<string> ValueList
        {
            get
            {
                return _valueList;

            }
        }

        public string TimeLeftStr
        {
            get
            {
                lock (this)
                {
                    return _timeLeftStr;
                }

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
                lock(this)
                {
                    return _indetermined;
                }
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

        public bool Continue
        {
            get
            {
                lock (this)
                {
                    return _cont;
                }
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
                lock (this)
                {
                    return _done;
                }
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
                lock (this)
                {
                    return _statusCode;
                }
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

        public bool IsRunning
        {
            get
            {
                // Running means a worker thread reference exists. The setter ignores its value and
                // only raises the change notice.
                return _workThread != null;
            }

            set
            {
                NotifyPropertyChanged("IsRunning");
            }
        }
        
        /// <summary>
        /// Resets the chip into boot mode at 9600, handshakes, moves to 57600 and runs the ID step.
        /// Returns true only when all of these succeed.
        /// </summary>
        private bool InitBoot(SerialPort port)
        {
            port.ReadTimeout = 5000;

            bool bInitResult = false;
            // The loop ends on success, when the user answers No, or when Stop clears _cont.
            bool bConfirm = true;

            //continues to try until user says he is finished retrying
            //or the operation has succeded
            while (!bInitResult && bConfirm && _cont)
            {
                try
                {
                    // A failed earlier attempt may leave the port open at 57600, so it is closed
                    // and reset to 9600 before each try. PortName can only be changed while the
                    // port is closed.
                    if (port.IsOpen ) {
                        port.Close();
                    }

                    port.BaudRate = 9600;
                    port.StopBits = StopBits.One;
                    port.PortName = _portName;
                    port.Parity = Parity.None;
                    port.DataBits = 8;

                    //open port and clear buffers
                    port.Open();
                    port.DiscardOutBuffer();
                    port.DiscardInBuffer();

                    Thread.Sleep(50);

                    //send reset signal
                    port.DtrEnable = true;

                    Thread.Sleep(250);

                    port.DtrEnable = false;

                    //declare temp values
                    byte[] byteTemp = new byte[1] { 0xB0 };
                    Thread.Sleep(250);
                    port.Write(byteTemp, 0, 1);
                    Thread.Sleep(50);

                    //send out zeroes as handshake signals
                    for (int i = 0; i < 16; i++)
                    {
                        byteTemp[0] = 0x00;
                        port.Write(byteTemp, 0, 1);
                        Thread.Sleep(20);
                    }

                    Thread.Sleep(20);

                    // 0xB0 is the 9600 rate code from BaudRateToSendStyle. The chip must echo it
                    // below, and a missing echo throws TimeoutException, which leads to the retry
                    // prompt.
                    byteTemp[0] = 0xB0;
                    port.Write(byteTemp, 0, 1);
                    Thread.Sleep(50);

                    //compare returned values to sent values
                    if ((byte)port.ReadByte() != byteTemp[0])
                    {
                        bInitResult = false;
                    }
                    else
                    {
                        bInitResult = true;
                    }

                    Thread.Sleep(1000);

                    port.DiscardOutBuffer();
                    port.DiscardInBuffer();

                    //attempt to change baudrate to 57600, once the 9600 code has been echoed
                    bInitResult = bInitResult && ChangeBaudrateM16C(port.BaudRate, 57600, port);
                    // The chip is sent both rate codes while still at 9600, and only then does the
                    // local port switch. Switching first would lose the echoes.
                    port.BaudRate = 57600;

                    // With true, CheckFlash does no port I/O and only marks the ID and
                    // communication as accepted; a failed handshake or rate change fails the try.
                    bInitResult = bInitResult && CheckFlash(true, port);

                    if(bInitResult && _cont)
                    {
                        //attempt to send bytes to the R8C chip
                        bInitResult = SendBytesR8C(port);
                    }

                }
                catch (UnauthorizedAccessException )
                {
                    // An occupied port ends the whole initialization at once, without the retry
                    // prompt.
                    MessageBox.Show("Port already in use.", "Initialization Process Failed.");
                    return false;
                }
                catch (TimeoutException)
                {
                    //this happens when the user has chosen the wrong serial port
                    //or the chip does not respond to the handshake signals
                    bInitResult = false;
                }
                catch (IOException)
                {
                    //this happens when the user has chosen the wrong serial port
                    //or the chip does not respond to the handshake signals
                    bInitResult = false;
                }

                //something has gone wrong
                if (!bInitResult && _cont)
                {
                    // The prompt is skipped after Stop, so the worker can leave without user
                    // input.
                    if (MessageBox.Show("Initialization Process Failed. Retry?",
                       "Initialization Process Failed.", MessageBoxButton.YesNo) == MessageBoxResult.No)
                    {

                        bConfirm = false;
                    }

                }


            }

            return bInitResult;
        }

        private bool SendBytesR8C(SerialPort port)
        {
            port.ReadTimeout = 5000;

            //clear buffers
            port.DiscardInBuffer();
            port.DiscardOutBuffer();

            byte[] byteRes = new byte[2] { 0, 0 };
            byte[] byteTemp = new byte[1] { 0x70 };
            bool replyRead = true;


            //Loop until no problem has been detected
            do
            {
                // Cleared on each pass so a short read, which leaves part of byteRes unfilled,
                // cannot reuse bytes from an earlier attempt.
                byteRes[0] = byteRes[1] = 0;
                //sends the read status register 1 command byte.
                port.Write(byteTemp, 0, 1);
                Thread.Sleep(50);

                //read the response to the status query
                try
                {
                    port.Read(byteRes, 0, 2);
                    // A reply ends the loop; it repeats only after a timeout the user chose to
                    // retry.
                    replyRead = true;
                }
                catch (TimeoutException)
                {
                    replyRead = false;
                    //signal a communcation error and ask for a retry
                    if (MessageBox.Show("There has been a communication error proceeding the read data function. Retry?",
                                       "Error!", MessageBoxButton.YesNo) == MessageBoxResult.No)
                    {
                        return false;
                    }
                }
            }
            while (!replyRead);

            //if an id has been received
            if ((3 & (byteRes[1] >> 2)) == 3)
            {
                // Reached when bits 2 and 3 of the second status byte are both set, which skips
                // the ID send below. Example: 0x0C >> 2 = 3, and 3 & 3 = 3.
                _acceptedID = true;

                //make the image .mot file
                return _file.MakeImageMOT(_filePath);
            }

            //sends command to try and read the ID if first failed
            byteTemp[0] = 0x50;
            port.Write(byteTemp, 0, 1);
            Thread.Sleep(50);

            //declared ID bytes
            string str1 = "FF";
            string str2 = "FF";
            string str3 = "FF";
            string str4 = "FF";
            string str5 = "FF";
            string str6 = "FF";
            string str7 = "FF";

            //ID sending byte array
            byte[] id = new byte[12];
            // The seven ID bytes fill id[5] to id[11], each built from a two-character hex string.
            id[0] = 0xF5;
            id[1] = 0xDF;
            id[2] = 0xFF;
            id[3] = 0x00;
            id[4] = 0x07;
            id[5] = 0xFF;

            //compiles ID string
            StrToByte(ref id[5], str1);
            id[6] = 0xFF;
            StrToByte(ref id[6], str2);
            id[7] = 0xFF;
            StrToByte(ref id[7], str3);
            id[8] = 0xFF;
            StrToByte(ref id[8], str4);
            id[9] = 0xFF;
            StrToByte(ref id[9], str5);
            id[10] = 0xFF;
            StrToByte(ref id[10], str6);
            id[11] = 0xFF;
            StrToByte(ref id[11], str7);

            port.ReadTimeout = 5000;

            //sends ID to chip
            port.Write(id, 0, 12);

            Thread.Sleep(50);

            //checks for correct ID
            int idResult = CheckID(port);

            // No status reply (-1) and a rejected ID (0) make this method fail; only an accepted
            // ID goes on, with the image loaded.
            switch (idResult)
            {
                case -1:
                    return false;

                case 0:
                    _acceptedID = false;
                    return false;

                case 1:
                    _acceptedID = true;

                    //if the id is ok then we can write the
                    //image .mot file to the device
                     return _file.MakeImageMOT(_filePath);
            }
                       
            return true;
        }

        //used to check if a char is a hex value
        private bool IsHex(char c)
        {
            // Accepts digits and any letter whose lowercase form is at most 'f'.
            return (char.IsLetterOrDigit(c) && char.ToLower(c) <= 'f');
        }

        //converts single char hex value to byte equivalent
        private byte CharToByte(char chHex)
        {
            if (!IsHex(chHex))
            {
                return 0xFF;
            }

            byte ret = 0x00;
            if ('0' <= chHex && chHex <= '9')
            {
                ret = (byte)(chHex - '0');
            }
            else if ('a' <= chHex && chHex <= 'f')
            {
                ret = (byte)(chHex - 'a' + 0x0a);
            }
            else if ('A' <= chHex && chHex <= 'F')
            {
                ret = (byte)(chHex - 'A' + 0x0A);
            }

            return ret;

        }

        //converts string of hex values to byte equivalents
        private bool StrToByte(ref byte byteHex, string strHex)
        {
            //the parameter byteHex must start out as 0xFF
            if (0xff != byteHex)
            {
                // Reached when the target byte was not preset to 0xFF. The byte is then left
                // untouched, which is why callers set each id byte to 0xFF right before the call.
                return false;
            }

            //goes through the two characters in sequence to see if they
            //are both hex values
            if (IsHex(strHex[0]) == false ||
                IsHex(strHex[1]) == false)
            {
                // Reached if either of the first two characters is not hex. A string shorter than
                // two characters throws IndexOutOfRangeException before this point.
                return false;
            }

            //converts the string sent to it as a parameter to a byte value
            for (int i = 0; i < strHex.Length; i++)
            {
                // Each pass shifts the value left by one hex digit and the byte cast drops the
                // overflow, so two digits push the starting 0xFF out entirely. Example: "3A" gives
                // 0xF0 + 0x3 = 0xF3, then 0x30 + 0xA = 0x3A. With more than two characters only
                // the last two remain.
                byteHex = (byte)(((byte)(byteHex * 16)) + CharToByte(strHex[i]));
            }

            return true;
        }

        //checks if the serial number of the R8C chip is correct
        private int CheckID(SerialPort port)
        {

            int ret = 0;

            byte[] ReadSta1 = new byte[1] { 0x70 };
            byte[] RcvArr = new byte[2] { 0, 0 };

            //sends command to get the status of first status register
            port.Write(ReadSta1, 0, 1);

            try
            {
                //reads the result of the status
                port.Read(RcvArr, 0, 2);
            }

            catch (TimeoutException)
            {
                //error occured
                return -1;
            }
            catch (IOException)
            {
                //error occured
                return -1;
            }

            // These are the same two status bits as in SendBytesR8C. The value 2 has no case and
            // keeps the default result 0.
            switch (3 & (RcvArr[1] >> 2))
            {
                case 0x00:
                    //PROTECTED MODE
                    ret = 0;
                    break;

                case 0x01:
                    //IMPROPER ID
                    ret = 0;
                    break;

                case 0x03:
                    //ID IS OK
                    ret = 1;
                    break;
            }

            return ret;
        }

        //checks to see if the file can be written to the flash
        private bool CheckFlash(bool flashType, SerialPort port)
        {
            try
            {
                if (flashType == false)
                {
                    byte[] RcvArr = new byte[2] { 0, 0 };
                    byte[] ReadSta1 = new byte[1] { 0x70 };
                    bool statusRead = false;
                    //loop until a response has been read or the user has cancelled
                    do
                    {
                        // Repeats until two status bytes arrive or Stop clears _cont. A timeout
                        // throws instead and makes the method return false.
                        port.DiscardOutBuffer();
                        port.DiscardInBuffer();
                        //sends command to read status 1
                        port.Write(ReadSta1, 0, 1);

                        //reads the result of status1 status
                        if (port.Read(RcvArr, 0, 2) >= 2)
                        {

                            statusRead = true;
                            _acceptedComm = true;
                        }
                    }
                    while (!statusRead && _cont);

                    switch (3 & (RcvArr[1] >> 2))
                    {
                        case 0x00:
                            //PROTECTED MODE
                            _acceptedID = false;
                            break;

                        case 0x01:
                            //IMPROPER ID
                            _acceptedID = false;
                            break;

                        case 0x03:
                            //ID IS OK
                            _acceptedID = true;
                            break;
                    }

                    //reads status serial 2
                    ReadSta1[0] = 0x50;
                    port.Write(ReadSta1, 0, 1);
                    Thread.Sleep(50);
       

                }

                else
                {
                    _acceptedID = true;
                    _acceptedComm = true;
                }

            }
            catch (TimeoutException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }


            return true;

        }

        private bool GetFileAddress(ref int nStartAddress, ref int nEndAddress, int nDigit)
        {
            //byte database array
           byte[] arrByte = new byte[256];
           LineImage line;

           int nLineAddress = 0;
           //start address will only be initialized once
           bool startAddressSetNotYet = true;

           //go through the memory in page size increments
           for (int i = 0; i < 0x1000; i++)
           {
               // 0x1000 pages of 0x100 bytes cover addresses 0 to 0xFFFFF. Start is taken from the
               // first page for which GetPage returns non-null.
               line = _file.GetPage(ref arrByte, i);

               if (line != null)
               {
                   nLineAddress = i * 256;

                   if (startAddressSetNotYet)
                   {
                       nStartAddress = nLineAddress;
                       startAddressSetNotYet = false;
                   }
                   // The end is the last byte of the highest populated page. Example: if pages
                   // 0x80 and 0x82 are present, start is 0x8000 and end is 0x82FF.
                   nEndAddress = nLineAddress + 0x100 - 1;
               }
           }

            return true;
        }

        //fills the page array with 0xFF
        private void ClearPage(byte[] bytePage)
        {
            for (int i = 0; i < bytePage.Length; i++)
            {
                bytePage[i] = 0xFF;
            }
        }

        //transforms address values to the chip's format
        private void ToSendStyle(int nAddress, ref byte byteHi, ref byte byteMid)
        {
            // Example: 0x012300 gives byteHi 0x01 and byteMid 0x23. The low byte is dropped.
            byteHi = (byte)(nAddress / (256 * 256));
            byteMid = (byte)(nAddress / 256 - byteHi * 256);
        }

        //sends file to be programmed in the chip
        private bool Program(SerialPort port)
        {
            Progress = 0.0f;

            //start and address variable
            int nStartAddress = 0;
            int nEndAddress = 0;

            if (!GetFileAddress(ref nStartAddress, ref nEndAddress, 6))
            {
                return false;
            }

            //few estimations
            int nDelayTime = 40;
            // This also catches an image with no populated pages, where both addresses stay 0.
            if (nStartAddress >= nEndAddress)
            {
                return false;
            }

            //byte for communication between port
            byte[] ReadSta1 = new byte[1] { 0x50 };
           
            //sends command to the chip
            port.Write(ReadSta1, 0, 1);
            Thread.Sleep(50);

            //shortens the read timeout for the page transfers
            port.ReadTimeout = 150;

            // Page count used for progress. With start 0x8000 and end 0x82FF it is 0x2FF / 256,
            // about 2.996.
            double totalCnt = (nEndAddress - nStartAddress) / (double)0x100;
            double nowCnt = 0;

            //starts the counter
            DateTime timeStarted = DateTime.Now;

            bool badCommunication = false;
            //cycle
            for (int i = nStartAddress; i < nEndAddress; i += 0x100)
            {
                //read timeout setting
                port.ReadTimeout = 150;
                
                //starts the sending process

                byte[] bytePage = new byte[0x100];//data area 
                // Bytes not filled from the file are sent as 0xFF.
                ClearPage(bytePage); //clear buffer

                //now extracts what is inside the sendfile
                //devides for 256 bytes
                LineImage line;

                // Every page from start to end is sent, gaps included. With start 0x8000 and end
                // 0x82FF, this sends pages 0x80, 0x81 and 0x82.
                int pageCnt = i / 0x100;
                line = _file.GetPage(ref bytePage, pageCnt);

                // Packet layout: command byte, two address bytes, then 256 data bytes.
                byte[] bytSendBuffer = new byte[3 + 0x100];//maximum is 256 + 3 = 259

                //handles address
                bytSendBuffer[0] = 0x41; //A is the command to send packets to the R8C
                // Only the upper two address bytes are sent: the middle byte goes to index 1 and
                // the high byte to index 2. Page starts are multiples of 0x100, so the low byte is
                // always 0.
                ToSendStyle(i, ref bytSendBuffer[2], ref bytSendBuffer[1]);
                Array.Copy(bytePage, 0, bytSendBuffer, 3, 0x100);

                //actually sends the data to the chip
                port.Write(bytSendBuffer, 0, 3 + 0x100);
                Thread.Sleep(nDelayTime);

                //asks if the send was ok
                port.ReadTimeout = 5000;
                badCommunication = CheckState(port, "program");

                if (badCommunication)
                {
                    break;
                }

                nowCnt++;

                Progress = 100.0f / totalCnt * nowCnt;

                TimeSpan timeSpent = DateTime.Now - timeStarted;

                // Remaining time = average time per page so far × pages left. Example: 10 pages in
                // 5 s is 500 ms each, so with 40 pages left this shows 00:00:20.
                TimeSpan averageTimePage = TimeSpan.FromMilliseconds(timeSpent.TotalMilliseconds / nowCnt);

                TimeSpan calcTimeLeft = TimeSpan.FromMilliseconds( (totalCnt - nowCnt) * averageTimePage.TotalMilliseconds);

                string statusText = "Sending File";

                // Appends nowCnt % 4 dots, padded with spaces to three characters, so the text
                // keeps its width. Example: page 5 gives "Sending File.  ".
                for (int i1 = 0; i1 < 3; i1++)
                {
                    if (i1 < nowCnt % 4.0)
                        statusText += ".";
                    else
                        statusText += " ";

                }

                TimeLeftStr = string.Format("{0:D2}:{1:D2}:{2:D2}", calcTimeLeft.Hours, calcTimeLeft.Minutes, calcTimeLeft.Seconds);
                Status = statusText;

                // A Stop request ends the loop after the current page, and the final status check
                // below is then skipped.
                if (!_cont) break;
            }

            port.ReadTimeout = 5000;

            if (_cont && !badCommunication)
            {
                badCommunication = CheckState(port, "program");
            }
            

            return !badCommunication;

        }

        //sends erase packet
        private bool Erase(SerialPort port)
        {
            byte[] byteSend = new byte[2];

            //clear the packets
            port.DiscardOutBuffer();
            port.DiscardInBuffer();

            byteSend[0] = 0x50;
            //sends process setup command
            port.Write(byteSend, 0, 1);
            Thread.Sleep(50);

            //sends blank-check command
            byteSend[0] = 0x75;
            port.Write(byteSend, 0, 1);
            Thread.Sleep(50);

            //sneds erase all unlocked block command
            byteSend[0] = 0xA7;
            byteSend[1] = 0xD0;
            port.Write(byteSend, 0, 2);
            Thread.Sleep(50);

            //long timeout period because it's a long operation
            port.ReadTimeout = 40000;

            //check if the erase was ok
            if (CheckState(port, "erase"))
            {
                // CheckState's true means the erase failed, so the result is inverted here.
                return false;
            }

            port.ReadTimeout = 5000;

            //true on good value
            return true;
        }

        //is a general status checking procedure
        private bool CheckState(SerialPort port, string strMode)
        {
            // General status check with inverted sense: it returns true on error, including when
            // the user declines a retry, and false when the error bit is clear.
            bool statusRead = false;

            byte[] RcvArr = new byte[2] { 0, 0 };
            byte[] ReadSta1 = new byte[1] { 0x70 };

            int nBitPosition = 0;

            //loops until the status has been read or the user has hit cancel
            port.DiscardOutBuffer();
            port.DiscardInBuffer();

            do
            {

                try
                {
                    //sends command to read status register 1
                    port.Write(ReadSta1, 0, 1);

                    if (strMode == "erase")
                        nBitPosition = 5;
                    else if (strMode == "program")
                        nBitPosition = 4;

                    //reads result of status register 1
                    port.Read(RcvArr, 0, 2);

                    statusRead = true;
                }
                catch (IOException)
                {
                    //signal a communcation error and ask for a retry
                    if (MessageBox.Show("There has been an unforseen communication error. Retry?",
                                        "Error!",
                                        MessageBoxButton.YesNo) == MessageBoxResult.No)
                    {

                        return true;
                    }
                }
                catch (TimeoutException)
                {
                    //signal a communcation error and ask for a retry
                    if (MessageBox.Show("There has been an unforseen communication error. Retry?",
                                        "Error!",
                                        MessageBoxButton.YesNo) == MessageBoxResult.No)
                    {

                        return true;
                    }
                }
                
            } while( !statusRead && _cont);

            //standard cleanup error checks

            if (((1 << nBitPosition) & RcvArr[0]) > 0)
            {
                // The error bit is bit 5 of the first status byte after an erase and bit 4 after a
                // program. Example: 0x20 fails an erase but not a program. Any other mode string
                // tests bit 0.
                return true;
            }

            return false;
        }

        //sets up the baudrates so they are readable by the chip
        private byte BaudRateToSendStyle(int baudrate)
        {
            // Rates not listed map to 0. Example: 57600 gives 0xB3.
            byte bdr = 0;

            if (baudrate == 9600)
                bdr = 0xB0;
            else if (baudrate == 19200)
                bdr = 0xB1;
            else if (baudrate == 38400)
                bdr = 0xB2;
            else if (baudrate == 57600)
                bdr = 0xB3;
            else if (baudrate == 115200)
                bdr = 0xB4;

            return bdr;
        }

        //changes the baudrate from one to another
        private bool ChangeBaudrateM16C(int dwNowB, int dwNewB, SerialPort port)
        {
            byte[] sendstyle = new byte[1] { BaudRateToSendStyle(dwNowB) };
            byte[] waitstyle = new byte[1] { BaudRateToSendStyle(dwNewB) };

            port.DiscardInBuffer();
            port.DiscardOutBuffer();

            Thread.Sleep(50);

            port.Write(sendstyle, 0, 1);

            // Each rate code must come back as an echo. A mismatch returns false, and no echo
            // throws TimeoutException after ReadTimeout.
            if ((byte)port.ReadByte() != sendstyle[0])
            {
                return false;
            }

            Thread.Sleep(1000);

            port.Write(waitstyle, 0, 1);

            if ((byte)port.ReadByte() != waitstyle[0])
            {
                return false;
            }

            Thread.Sleep(1000);

            return true;
        }
        private void ProgramProc()
        {
            // Errors from SerialPortFixer are ignored, so a failure there does not prevent the
            // programming attempt.
            try
            {
                SerialPortFixer.Execute(_portName);
            }
            catch (Exception)
            {
            }

            bool bResult = true;

            // -1 marks failure until the upload completes. Only the success path sets it to 0.
            StatusCode = -1;

            try
            {
                using (SerialPort port = new SerialPort())
                {
                    //set Initialize notice
                    Status = "Initializing Communication";

                    Indetermined = true;

                    port.NewLine = "\r";

                    //send init sequence to chip
                    bResult = InitBoot(port);

                    if (!bResult && _cont)
                    {
                        Status = "Initialization failed";
                        Progress = 0;
                    }



                    // Each stage runs only if the previous one succeeded and no Stop was
                    // requested.
                    if (bResult && _cont)
                    {
                        //sleeps thread to leave time for the R8C to reset
                        Thread.Sleep(1000);

                        //notify of old firmware removal
                        Status = "Removing old firmware";

                        //send erase packets to chip
                        bResult = Erase(port);

                        if (!bResult && _cont)
                        {
                            Status = "Failed to remove old firmware";
                            Progress = 0;
                        }
                    }


                    if (bResult && _cont)
                    {
                        //sleeps thread to give chip time to reset
                        Thread.Sleep(1000);

                        //set process into determined modus
                        Indetermined = false;

                        //notify of new firmware upload
                        Status = "Uploading new firmware";

                        //send .mot file to chip for programming
                        bResult = Program(port);

                        if (!bResult && _cont)
                        {
                            Status = "Failed to upload new firmware";
                            Progress = 0;
                        }


                        if (bResult)
                        {
                            Status = "Operation complete";
                            StatusCode = 0;
                        }
                    }
                }
            }
            catch (IOException)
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
                // An aborted thread leaves without setting IsDone or entering the wait below.
                _workThread = null;
                return;
            }

            IsDone = true;
            Progress = StatusCode == 0 ? 100 : 0;

            // After finishing, the thread stays alive, and IsRunning stays true, until Stop or the
            // UI clears Continue.
            while (Continue)
            {
                Thread.Sleep(50);
            }

            _workThread = null;
            IsRunning = false;
        }

        public void Run(string portName)
        {
            // Reset before the thread starts, because Stop leaves _cont false and IsDone may still
            // be true from a previous run. A worker that Stop left still finishing is waited for
            // first, so that it cannot resume.
            if (_stoppedThread != null)
            {
                _stoppedThread.Join();
            }
            _cont = true;
            IsDone = false;
            _portName = portName;

            //starts thread
            _workThread = new Thread(new ThreadStart(ProgramProc));
            _workThread.Start();

            //signals that process is running
            IsRunning = true;
        }

        public void RunDefault(string portName)
        {

        }

        public void Stop()
        {
            //stops thread and all its operations
            if (_workThread != null)
            {
                _cont = false;
                // The reference is cleared at once, so IsRunning reads false while the worker may
                // still be finishing its current step. Clearing _cont is what makes the worker
                // leave its loops.
                _stoppedThread = _workThread;
                _workThread = null;

                if (!IsDone)
                    Status = "Stopping...";
            }
        }

        public void Cancel()
        {

        }
    }
}
