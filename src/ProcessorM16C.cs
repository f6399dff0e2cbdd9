/*
 * Drives a serial session that erases and reprograms a device from the file loaded into MOTFile,
 * on a worker thread that Run starts. ProgramProc runs three stages in order. InitBoot opens the
 * port at a falling sequence of baud rates and passes the ID exchange, Erase clears the flash, and
 * Program sends the image one 256-byte page at a time, polling a two-byte status reply after each
 * page. The shared _cont flag lets Stop end the retry loops and the worker's final wait. Worker
 * state is exposed through properties that store under lock(this) and post change notifications to
 * the MainWindow dispatcher.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Windows;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace FlashProgrammer
{
	/// <summary>
	/// Implements IProcessor for one file path. Run and Stop can be called again later, and each
	/// Run starts a fresh worker thread.
	/// </summary>
	class ProcessorM16C : IProcessor, INotifyPropertyChanged
	{
		private string _status;
		private double _progress;
		/// <summary>
		/// Set by Run and cleared by Stop or by the worker on exit. IsRunning reports whether it is
		/// non-null.
		/// </summary>
		private Thread _workThread;
		/// <summary>
		/// The worker that Stop detached. Run joins it before starting another, so a stopped worker
		/// finishes first.
		/// </summary>
		private Thread _stoppedThread;

		private MainWindow _parent;
		/// <summary>
		/// Mirrors whether Progress is -1, and the Progress setter keeps it in step.
		/// </summary>
		private bool _indetermined;

		private string _filePath;

		private bool _done;

		/// <summary>
		/// Set by CheckFlash and SendBytesM16C from bits 2–3 of the device's second status byte, or
		/// set directly when that check is skipped.
		/// </summary>
		private bool _acceptedID;
		private bool _acceptedComm;

		/// <summary>
		/// Holds the image built by MakeImageMOT inside SendBytesM16C. GetFileAddress and Program
		/// read pages from it afterwards, so the image must exist before either runs.
		/// </summary>
		private MOTFile _file;

		private bool _canCancel;

		/// <summary>
		/// Stays -1 while a run is in progress or after it fails, and becomes 0 only after Program
		/// succeeds. ProgramProc uses it to choose the final Progress of 100 or 0.
		/// </summary>
		private int _statusCode;

		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Raises PropertyChanged on the calling thread. The setters reach it through the
		/// dispatcher, so bindings are updated on the UI thread.
		/// </summary>
		protected void NotifyPropertyChanged(String info)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(info));
			}
		}

		private bool _canStop = true;

		private string _timeLeftStr = "";

		private string _portName = "COM1";

		/// <summary>
		/// Run sets it true and Stop sets it false. Worker loops read it directly, and
		/// ProgramProc's final wait polls it through Continue.
		/// </summary>
		private bool _cont = true;

		public delegate void NotifyDelegate(String info);

		/// <summary>
		/// Kept parallel to _valueList: the description at each index pairs with the value at the
		/// same index.
		/// </summary>
		private ObservableCollection<string> _descriptionList = new ObservableCollection<string>();
		private ObservableCollection<string> _valueList = new ObservableCollection<string>();

		public ProcessorM16C(MainWindow parent, string filePath)
		{
			_parent = parent;
			_filePath = filePath;

			_file = new MOTFile();

			FillDescriptionValues();
		}

        public ProcessorType ProcessorType { get { return ProcessorType.M16C; } }

		/// <summary>
		/// Clears both lists before adding, so entries stay aligned by index.
		/// </summary>
		private void FillDescriptionValues()
		{
			_descriptionList.Clear();
			_valueList.Clear();
            _descriptionList.Add("Processor");
            _valueList.Add("M16C");
		}

		/// <summary>
		/// Like the other setters here, it stores the value under lock(this), then uses BeginInvoke
		/// so the worker thread does not wait for the UI thread.
		/// </summary>
		public String Status
		{
			get { lock (this) { return _status; } }
			set { 
				lock(this) { _status = value; }
				_parent.Dispatcher.BeginInvoke(new NotifyDelegate(NotifyPropertyChanged), new object[] {"Status"});
			}
		}

        public bool CanStop
	    {
            get { lock (this) { return _canStop; } }
            set { 
				lock(this) { _canStop = value; }
				_parent.Dispatcher.BeginInvoke(new NotifyDelegate(NotifyPropertyChanged), new object[] {"CanStop"});
			}
	    }

        public bool CanCancel
        {
			get { lock (this) { return _canCancel; } }
			set { 
				lock(this) { _canCancel = value; }
				_parent.Dispatcher.BeginInvoke(new NotifyDelegate(NotifyPropertyChanged), new object[] {"CanCancel"});
			}
        }

        public double Progress
		{
			get { lock (this) { return _progress; } }
			set { 
				lock(this) {
					_progress = value;

					// A value of -1 marks unknown progress and switches Indetermined on; any other
					// value switches it off. Indetermined's setter takes lock(this) again, which
					// the reentrant monitor allows.
					if (value == -1)
					{
                        Indetermined = true;
					}
					else
					{
                        Indetermined = false;
					}
				}
				_parent.Dispatcher.BeginInvoke(new NotifyDelegate(NotifyPropertyChanged), new object[] {"Progress"});
			}
		}

		public ObservableCollection<string> DescriptionList
		{
			get { return _descriptionList; }
		}

        public ObservableCollection<string> ValueList
		{
			get { return _valueList; }
		}

		public string TimeLeftStr
		{
			get { lock (this) { return _timeLeftStr; } }
			set
			{
				lock (this)
				{
					_timeLeftStr = value;
				}
				_parent.Dispatcher.BeginInvoke(new NotifyDelegate(NotifyPropertyChanged), new object[] { "TimeLeftStr" });
			}
		}

		public bool Indetermined
		{
			get { lock (this) { return _indetermined; } }
			set { 
				lock(this) { _indetermined = value; }
				_parent.Dispatcher.BeginInvoke(new NotifyDelegate(NotifyPropertyChanged), new object[] {"Indetermined"});
			}
		}

		public bool Continue
		{
			get { lock (this) { return _cont; } }
			set
			{
				lock (this) { _cont = value; }
				_parent.Dispatcher.BeginInvoke(new NotifyDelegate(NotifyPropertyChanged), new object[] { "Continue" });
			}
		}

		public bool IsDone
		{
			get { lock (this) { return _done; } }
			set { 
				lock(this) { _done = value; }
				_parent.Dispatcher.BeginInvoke(new NotifyDelegate(NotifyPropertyChanged), new object[] {"IsDone"});
			}
		}

		public int StatusCode
		{
			get { lock (this) { return _statusCode; } }
			// Private, so only ProgramProc changes it.
			private set
			{
				lock (this) { _statusCode = value; }
				_parent.Dispatcher.BeginInvoke(new NotifyDelegate(NotifyPropertyChanged), new object[] { "StatusCode" });
			}
		}

        /// <summary>
        /// Derived from _workThread. The setter ignores its value and only raises the notification,
        /// synchronously on the caller's thread.
        /// </summary>
        public bool IsRunning
        {
			get { return _workThread != null; }
            set
            {
				NotifyPropertyChanged("IsRunning");
			}

        }

		/// <summary>
		/// Steps down through the supported rates for OpenPort. 9600 yields 0, which ends
		/// OpenPort's loop, and a rate outside the list throws.
		/// </summary>
		private int DecrementSpeed(int oldSpeed)
		{
			Logs.Log.Instance.LogWrite("DecrementSpeed: " + oldSpeed);
			switch (oldSpeed)
			{
				case 9600: return 0;
				case 19200: return 9600;
				case 38400: return 19200;
				case 57600: return 38400;
				case 115200: return 57600;
				default: throw new Exception("Not defined speed of commport");
			}
		}

		/// <summary>
		/// Tries 115200, then 57600, 38400, 19200 and 9600, reopening the port each time. At each
		/// rate it pulses DTR, flushes, sends sixteen zero bytes 25 ms apart and then 0xB0, and
		/// succeeds when the same byte comes back. A read timeout moves on to the next rate, while
		/// other exceptions reach the caller. On success the port stays open at the rate that
		/// answered.
		/// </summary>
		private bool OpenPort(SerialPort port)
		{
			int baudrate = 115200;

			do
			{
				try
				{
					// Closing first lets the rate and port name change before reopening on the
					// next attempt.
					if (port.IsOpen)
						port.Close();

					port.BaudRate = baudrate;
					port.StopBits = StopBits.One;
					port.PortName = _portName;
					port.Parity = Parity.None;
					port.DataBits = 8;
					port.Open();
					Thread.Sleep(50);
					port.DtrEnable = true;
					Thread.Sleep(250);
					port.DtrEnable = false;
					byte[] sendBuf = { 0xB0 };

					Thread.Sleep(50);
					port.DiscardOutBuffer();
					port.DiscardInBuffer();
					Thread.Sleep(150);
					Thread.Sleep(50);
					for (int i = 0; i < 16; i++)
					{
						sendBuf[0] = 0x00;
						port.Write(sendBuf, 0, 1);
						Thread.Sleep(25);
					}
					Thread.Sleep(25);

					sendBuf[0] = 0xB0;
					port.Write(sendBuf, 0, 1);
					Thread.Sleep(250);

					// ReadByte waits up to ReadTimeout, which InitBoot sets to 5 s beforehand. A
					// timeout lands in the empty catch below.
					if (port.ReadByte() == 0xB0)
						return true;
				}
				catch (TimeoutException)
				{

				}

				baudrate = DecrementSpeed(baudrate);
			} while (baudrate > 0);


			return false;
		}

		/// <summary>
		/// Repeats OpenPort, the flag setup and SendBytesM16C until all succeed, the user declines
		/// a retry, or _cont is cleared. A port held elsewhere ends at once with false. Timeouts
		/// and I/O errors count as a failed attempt and lead to the retry prompt.
		/// </summary>
		private bool InitBoot(SerialPort port)
		{
			port.ReadTimeout = 5000;
			bool fRet = false;
			bool retry = true;
			while (fRet == false && retry && _cont)
			{
				try
				{
					fRet = OpenPort(port);

					// Waits, then flushes, so bytes left from the handshake are not read as the
					// next reply.
					Thread.Sleep(1000);
					port.DiscardOutBuffer();
					port.DiscardInBuffer();

					Thread.Sleep(50);
					// With true, CheckFlash only sets the ID and communication flags and returns
					// true without port I/O; a rate that OpenPort did not find fails the attempt.
					fRet = fRet && CheckFlash(true, port);
					if (fRet && _cont)
						fRet = SendBytesM16C(port);
				}
				catch (UnauthorizedAccessException e)
				{
					Logs.Log.Instance.LogError(e);
					MessageBox.Show("Port already in use.", "Initialization Process Failed.");
					return false;
				}
				catch (TimeoutException e)
				{
					Logs.Log.Instance.LogError(e);
					fRet = false;
				}
				catch (System.IO.IOException e)
				{
					Logs.Log.Instance.LogError(e);
					fRet = false;
				}

				// Once Stop has cleared _cont no prompt appears, and the loop condition ends the
				// attempts.
				if (!fRet && _cont)
				{
					if (MessageBox.Show("Initialization Process Failed. Retry?",
											"Initialization Process Failed.",
											System.Windows.MessageBoxButton.YesNo)
						== System.Windows.MessageBoxResult.No)
						retry = false;
				}
			}
			return fRet;
		}

		/// <summary>
		/// Writes 0x70 and reads two bytes, retrying until a read succeeds or the user declines. If
		/// bits 2–3 of the second byte are both set, only the file is loaded. Otherwise it writes
		/// 0x50, sends a 12-byte ID frame and asks CheckID. Any CheckID answer except -1 still
		/// loads the file and returns true, with _acceptedID recording the result. A file that
		/// MakeImageMOT rejects clears _cont, which stops the whole run.
		/// </summary>
		private bool SendBytesM16C(SerialPort port)
		{
			port.ReadTimeout = 5000;
			port.DiscardInBuffer();
			port.DiscardOutBuffer();
			byte[] recvBuf = new byte[2];
			byte[] sendBuf = { 0x70 };
			bool fRet = true;
			do
			{
				recvBuf[0] = recvBuf[1] = 0x00;
				port.Write(sendBuf, 0, 1);
				Thread.Sleep(50);
				try
				{
					port.Read(recvBuf, 0, 2);
					fRet = true;
				}
				catch (TimeoutException e)
				{
					Logs.Log.Instance.LogError(e);
					fRet = false;

					if (MessageBox.Show("There has been a communication error proceeding the read data function. Retry?",
									"Error!",
									MessageBoxButton.YesNo) == MessageBoxResult.No)
						return false;
				}
			} while (fRet != true);


			// Example: a second byte of 0x0C gives (0x0C >> 2) & 3 = 3, so this branch is taken.
			if (((recvBuf[1] >> 2) & (0x03)) == 3)
			{
				_acceptedID = true;
				if (!_file.MakeImageMOT(_filePath))
				{
					MessageBox.Show("File cannot be accepted", "Error!");
					_cont = false;
					return false;
				}
			}
			else
			{
				sendBuf[0] = 0x50;
				port.Write(sendBuf, 0, 1);
				Thread.Sleep(50);

				string strID1 = "00";
				string strID2 = "00";
				string strID3 = "00";
				string strID4 = "00";
				string strID5 = "00";
				string strID6 = "00";
				string strID7 = "00";
				// Five fixed leading bytes come first. Indexes 5–11 then hold seven bytes, each
				// built by StrToByte from a two-character hex string.
				byte[] buf = new byte[12];
				buf[0] = 0xF5;
				buf[1] = 0xDF;
				buf[2] = 0xFF;
				buf[3] = 0x0F;
				buf[4] = 0x07;
				buf[5] = 0xFF;
				// StrToByte converts only when the target holds 0xFF, which is why each slot is
				// preset just before its call.
				StrToByte(ref buf[5], strID1);
				buf[6] = 0xFF;
				StrToByte(ref buf[6], strID2);
				buf[7] = 0xFF;
				StrToByte(ref buf[7], strID3);
				buf[8] = 0xFF;
				StrToByte(ref buf[8], strID4);
				buf[9] = 0xFF;
				StrToByte(ref buf[9], strID5);
				buf[10] = 0xFF;
				StrToByte(ref buf[10], strID6);
				buf[11] = 0xFF;
				StrToByte(ref buf[11], strID7);
				
				port.ReadTimeout = 5000;
				port.Write(buf, 0, 12);
				Thread.Sleep(50);

				// CheckID returns -1 only when the read fails.
				int rc = CheckID(port);
				if (rc < 0)
					return false;
				// id incorrect
				else if (rc == 0)
				{
					_acceptedID = false;
					if (!_file.MakeImageMOT(_filePath))
					{
						MessageBox.Show("File cannot be accepted", "Error!");
						_cont = false;
						return false;
					}
					return true;
				}
				else
				{
					_acceptedID = true;
					if (!_file.MakeImageMOT(_filePath))
					{
						MessageBox.Show("File cannot be accepted", "Error!");
						_cont = false;
						return false;
					}
					return true;
				}
			}
			return true;
		}

		private bool IsHex(char c)
		{
			return Char.IsLetterOrDigit(c) && Char.ToLower(c) <= 'f';
		}

		/// <summary>
		/// Maps '0'–'9' to 0–9, and 'a'–'f' or 'A'–'F' to 10–15. A character failing IsHex gives
		/// 0xFF.
		/// </summary>
		private byte CharToByte(char chHex)
		{
			if (!IsHex(chHex)) return 0xFF;
			byte nRet = 0;
			if ('0' <= chHex && '9' >= chHex)
				nRet = (byte)(chHex - '0');
			else if ('a' <= chHex && 'f' >= chHex)
				nRet = (byte)((chHex - 'a') + 0xa);
			else if ('A' <= chHex && 'F' >= chHex)
				nRet = (byte)((chHex - 'A') + 0xA);
			return nRet;

		}

		/// <summary>
		/// Shifts in one hex digit per character, truncating to 8 bits at each step. The target
		/// must hold 0xFF on entry; otherwise nothing changes and the method returns false. Example
		/// with "3A": 0xFF × 0x10 truncates to 0xF0, plus 3 gives 0xF3. Then 0xF3 × 0x10 truncates
		/// to 0x30, plus 0xA gives 0x3A. After two digits the 0xFF start has shifted out entirely.
		/// </summary>
		private bool StrToByte(ref byte byteHex, string strHex)
		{
			if (byteHex != 0xFF)
				return false;
			// A string shorter than two characters throws IndexOutOfRangeException here.
			if (!IsHex(strHex[0]) || !IsHex(strHex[1]))
				return false;
			for (int i = 0; i < strHex.Length; i++)
			{
				byteHex = (byte)((byte)(byteHex * 0x10) + CharToByte(strHex[i]));
			}
			return true;
		}

		/// <summary>
		/// Writes 0x70 and maps bits 2–3 of the second reply byte: 3 gives 1 and every other value
		/// gives 0. A timeout or I/O error gives -1.
		/// </summary>
		private int CheckID(SerialPort port)
		{
			int nRet = 0;
			byte[] sendBuf = { 0x70 };
			byte[] recvBuf = new byte[2];

			port.Write(sendBuf, 0, 1);
			try
			{
				port.Read(recvBuf, 0, 2);
			}
			catch (TimeoutException e)
			{
				Logs.Log.Instance.LogError(e);
				return -1;
			}
			catch (System.IO.IOException e)
			{
				Logs.Log.Instance.LogError(e);
				return -1;
			}


			int nTemp = (recvBuf[1] >> 2) & (0x03);
			if (nTemp == 0)
			{
				nRet = 0;
			}
			else if (1 == nTemp)
			{
				nRet = 0;
			}
			else if (3 == nTemp)
			{
				nRet = 1;
			}
			return nRet;
		}


		/// <summary>
		/// With flashType true it only sets both acceptance flags, which is how InitBoot calls it.
		/// With false it writes 0x70 until a read returns both bytes, sets _acceptedID from bits
		/// 2–3 of the second byte, then writes 0x50. Timeouts and I/O errors return false.
		/// </summary>
		private bool CheckFlash(bool flashType, SerialPort port)
		{
			try
			{
				if (flashType == false)
				{
					byte[] recvBuf = new byte[2];
					byte[] sendBuf = { 0x70 };
					bool fRet = false;
					do
					{
						port.DiscardOutBuffer();
						port.DiscardInBuffer();
						port.Write(sendBuf, 0, 1);

						// Read can return fewer bytes than requested, so a one-byte reply sends
						// 0x70 again rather than using a half-filled buffer.
						if (2 <= port.Read(recvBuf, 0, 2))
						{
							fRet = true;
							_acceptedComm = true;
						}
					} while (fRet == false && _cont);

					int nTemp = (recvBuf[1] >> 2) & (0x03);
					if (nTemp == 0)
						_acceptedID = false;
					else if (1 == nTemp)
						_acceptedID = false;
					else if (3 == nTemp)
						_acceptedID = true;

					sendBuf[0] = 0x50;
					port.Write(sendBuf, 0, 1);
					Thread.Sleep(50);

				}
				else
				{
					_acceptedID = true;
					_acceptedComm = true;
				}
			}
			catch (TimeoutException e)
			{
				Logs.Log.Instance.LogError(e);
				return false;
			}
			catch (System.IO.IOException e)
			{
				Logs.Log.Instance.LogError(e);
				return false;
			}

			return true;
		}


		/// <summary>
		/// Scans 4096 slots of 256 bytes (addresses below 0x100000). It reports the first present
		/// page's start and the last byte of the last present page. Example: pages 3 and 10 present
		/// give 0x300 and 0xAFF, with the gap between them inside the range. With no pages both
		/// outputs keep the caller's 0, and Program then rejects the empty range.
		/// </summary>
		private bool GetFileAddress(ref int nStartAddress, ref int nEndAddress, int nDigit)
		{
			byte[] Page = new byte[256];
			LineImage line;
			int nAddress = 0;
			Boolean firstPage = true;
			for (int i = 0; i < 4096; i++)
			{

				line = _file.GetPage(ref Page, i);
				if (line == null)
					continue;

				nAddress = i * 256;
				if (firstPage)
				{
					nStartAddress = nAddress;
					firstPage = false;
				}
				nEndAddress = nAddress + 256 - 1;
			}
			return true;
		}

		//---------------------------------------
		// 전송될 페이지의 버퍼를 clear
		//---------------------------------------
		private void ClearPage(byte[] bytePage)
		{
			// Program calls this on every fresh page buffer before GetPage.
			for (int i = 0; i < bytePage.Length; i++)
				bytePage[i] = 0xFF;
		}

		//--------------------------------------------------
		// 적재 주소 전송용으로 변환
		//
		// int nAddress : 정수형 주소
		//
		// byteHi, byteMid : MCU 전송용 주소
		//--------------------------------------------------
		private void ToSendStyle(int nAddress, ref byte byteHi, ref byte byteMid)
		{
			// Example: 0x0F3400 gives byteHi 0x0F, and byteMid 0x0F34 − 0x0F00 = 0x34. The low
			// byte is dropped, since Program only passes 256-aligned addresses.
			byteHi = (byte)(nAddress / 0x10000);
			byteMid = (byte)((nAddress / 0x100) - (byteHi * 256));
		}

		/// <summary>
		/// Writes 0x50, then for each page sends a 259-byte frame: 0x41, the middle and high
		/// address bytes, then 256 data bytes. Status bit 4 is checked after each frame. A failed
		/// check or a cleared _cont ends the loop, and after the last page one more status check
		/// must pass.
		/// </summary>
		private bool Program(SerialPort port)
		{
			bool fRet = false;
			Progress = 0;

			int wStart = 0, wEnd = 0;
			if (GetFileAddress(ref wStart, ref wEnd, 6) == false)
			{
				return false;
			}
			if (wStart >= wEnd)
				return false;

			byte[] sendBuf = { 0x50 };
			port.Write(sendBuf, 0, 1);
			Thread.Sleep(50);

			port.ReadTimeout = 150;
			double target = (wEnd - wStart) / 256.0;
			double progressed = 0;
			DateTime startTime = DateTime.Now;
			// wEnd is the last byte of the last page, so the condition i < wEnd still includes
			// that page's start.
			for (int i = wStart; i < wEnd; i = i + 256)
			{
				port.ReadTimeout = 150;
				byte[] Page = new byte[256];
				ClearPage(Page);

				int nPageNumber = i / 256;
				_file.GetPage(ref Page, nPageNumber);

				byte[] buf = new byte[259];
				buf[0] = 0x41;
				// The middle byte goes to buf[1] and the high byte to buf[2], following
				// ToSendStyle's out-parameter order.
				ToSendStyle(i, ref buf[2], ref buf[1]);

				Array.Copy(Page, 0, buf, 3, 256);
				port.Write(buf, 0, 259);

				port.ReadTimeout = 5000;

				fRet = !CheckState(port, "program");
				if (fRet == true)
				{
					progressed++;
					Progress = 100.0 / target * progressed;

					TimeSpan spentTime = DateTime.Now - startTime;
					// Remaining time is the average time per page so far multiplied by the pages
					// left.
					TimeSpan timePerPage = TimeSpan.FromMilliseconds(spentTime.TotalMilliseconds / progressed);
					TimeSpan timeLeft = TimeSpan.FromMilliseconds((target - progressed) * timePerPage.TotalMilliseconds);

					string strStatus = "Sending File";
					// Appends progressed % 4 dots, padded to three characters. For example, page 6
					// gives two dots, "Sending File.. ", so the text cycles as pages go out.
					for (int pp = 0; pp < 3; pp++)
					{
						if (pp < progressed % 4)
							strStatus += ".";
						else
							strStatus += " ";
					}
					TimeLeftStr = string.Format("{0:D2}:{1:D2}:{2:D2}", timeLeft.Hours, timeLeft.Minutes, timeLeft.Seconds);

					Status = strStatus;

					if (!_cont)
					{
						fRet = false;
						break;
					}
				}
				else
				{
					break;
				}

			}
			port.ReadTimeout = 5000;

			if (_cont && fRet)
			{
				fRet = !CheckState(port, "program");
			}

			return fRet;
		}

		/// <summary>
		/// Writes 0x50, 0x75 and the pair 0xA7 0xD0, then checks bit 5 of the first status byte. A
		/// true result means that bit was clear.
		/// </summary>
		private bool Erase(SerialPort port)
		{
			byte[] buf = new byte[2];
			port.DiscardOutBuffer();
			port.DiscardInBuffer();
			Thread.Sleep(150);

			buf[0] = 0x50;
			port.Write(buf, 0, 1);
			Thread.Sleep(50);

			buf[0] = 0x75;
			port.Write(buf, 0, 1);
			Thread.Sleep(50);

			// 이레이즈
			buf[0] = 0xA7;
			buf[1] = 0xD0;
			port.Write(buf, 0, 2);
			Thread.Sleep(50);

			// Raised so the status read can wait for a long erase, then restored to 5 s on
			// success.
			port.ReadTimeout = 40000;
			if (CheckState(port, "erase"))
			{
				return false;
			}
			port.ReadTimeout = 5000;

			return true;
		}

		/// <summary>
		/// Writes 0x70 and tests one bit of the first reply byte: bit 5 for "erase", bit 4 for
		/// "program", bit 0 for any other mode. Returns true on failure, including when the user
		/// declines a retry, so callers invert it. Reads repeat until one succeeds or _cont is
		/// cleared. If none succeeded the buffer stays zero and the result is false.
		/// </summary>
		private bool CheckState(SerialPort port, string strMode)
		{
			bool bRet = false;
			byte[] recvBuf = new byte[2];
			byte[] sendBuf = { 0x70 };
			int nByteToBit = 0;

			port.DiscardOutBuffer();
			port.DiscardInBuffer();
			do
			{
				try
				{
					port.Write(sendBuf, 0, 1);
					if (strMode == "erase")
						nByteToBit = 5;
					else if (strMode == "program")
						nByteToBit = 4;

					port.Read(recvBuf, 0, 2);
					bRet = true;
				}
				catch (System.IO.IOException e)
				{
					Logs.Log.Instance.LogError(e);
					if (_cont)
					{
						if (MessageBox.Show("There has been an unforseen communication error. Retry?",
												"Error!",
												MessageBoxButton.YesNo)
							== MessageBoxResult.No)
							return true; // some error occured while sending.
					}
				}
				catch (TimeoutException e) // Sometimes, erasion takes longer than 5 seconds
				{
                    Logs.Log.Instance.LogError(e);
					// Ask user if previous communication has an error.
					// Or this timeouts are normal in CheckState(), when erasion takes really long time.
					if (_cont)
					{
						if (MessageBox.Show("There has been an unforseen communication error. Retry?",
												"Error!",
												MessageBoxButton.YesNo)
							== MessageBoxResult.No)
							return true; // some error occured while sending.
					}
				}
			} while (!bRet && _cont);
			
			// Example: a first byte of 0x30 in "program" mode gives (0x30 >> 4) & 1 = 1, so
			// failure is reported.
			if ((1 & (recvBuf[0] >> nByteToBit)) > 0)
				return true; // fail to erase

			return false;
		}

		/// <summary>
		/// Rates not listed give 0x00.
		/// </summary>
		private byte BaudRateToSendStyle(int baudrate)
		{
			byte mcu_baudrate = 0x00;

			if (baudrate == 9600)
				mcu_baudrate = 0xB0;
			else if (baudrate == 19200)
				mcu_baudrate = 0xB1;
			else if (baudrate == 38400)
				mcu_baudrate = 0xB2;
			else if (baudrate == 57600)
				mcu_baudrate = 0xB3;
			else if (baudrate == 115200)
				mcu_baudrate = 0xB4;

			return mcu_baudrate;
		}

		/// <summary>
		/// Sends the code for the current rate, then for the new one, and each must be echoed back,
		/// with a 1 s pause after each. A ReadByte timeout propagates to the caller.
		/// </summary>
		private bool ChangeBaudrateM16C(int dwNowB, int dwNewB, SerialPort port)
		{
			byte[] sendBuf = { BaudRateToSendStyle(dwNowB) };
			byte[] sendBuf2 = { BaudRateToSendStyle(dwNewB) };

			port.DiscardInBuffer();
			port.DiscardOutBuffer();
			Thread.Sleep(50);

			port.Write(sendBuf, 0, 1);
			if (sendBuf[0] != (byte)port.ReadByte())
				return false;

			Thread.Sleep(1000);

			port.Write(sendBuf2, 0, 1);
			if (sendBuf2[0] != (byte)port.ReadByte())
				return false;

			Thread.Sleep(1000);
			return true;
		}

		/// <summary>
		/// Runs InitBoot, Erase and Program in order, each only if the previous stage succeeded and
		/// _cont is still set. Port I/O errors and timeouts end the run with "Error on port!". A
		/// thread abort returns without setting IsDone. After finishing, the thread polls Continue
		/// every 50 ms until Stop clears it, and only then clears _workThread.
		/// </summary>
		private void ProgramProc()
		{
			bool bRet;
			try
			{
				// A failure here is only logged, and the run goes on.
				SerialPortFixer.Execute(_portName);
			}
			catch (Exception e)
			{
				Logs.Log.Instance.LogError(e);
			}
			bRet = true;

			// Starts as failure, and only a successful Program sets 0.
			StatusCode = -1;

			try
			{
				using (SerialPort port = new SerialPort())
				{
					Status = "Initializing Communication";
					Indetermined = true;

					port.NewLine = "\r";

					bRet = InitBoot(port);
					if (!bRet && _cont)
					{
						Status = "Initialization failed";
						Progress = 0;
					}

					if (bRet && _cont)
					{
						Thread.Sleep(1000);
						Status = "Removing old firmware";
						bRet = Erase(port);
						if (!bRet && _cont)
						{
							Status = "Failed to remove old firmware";
							Progress = 0;
						}
					}

					if (bRet && _cont)
					{
						Thread.Sleep(1000);
						Indetermined = false;
						Status = "Uploading new firmware";
						bRet = Program(port);
						if (!bRet && _cont)
						{
							Status = "Failed to upload new firmware";
							Progress = 0;
						}
						if (bRet)
						{
							Status = "Operation complete";
							StatusCode = 0;
						}
					}

					port.Close();
				}
			}
			catch (System.IO.IOException e)
			{
				Logs.Log.Instance.LogError(e);
				Status = "Error on port!";
				Progress = 0;
				Logs.Log.Instance.LogError(e);
			}
			catch (TimeoutException e)
			{
				Logs.Log.Instance.LogError(e);
				Status = "Error on port!";
				Progress = 0;
				Logs.Log.Instance.LogError(e);
			}
			catch (ThreadAbortException e)
			{
				Logs.Log.Instance.LogError(e);
				_workThread = null;
				return;
			}


			IsDone = true;
			Progress = StatusCode == 0 ? 100 : 0;
			while (Continue)
				Thread.Sleep(50);

			_workThread = null;
            IsRunning = false;
		}

		//---------------------------------------------------
		// 쓰레드를 생성한다.
		//---------------------------------------------------
        public void Run(string portName)
        {
			// A worker that Stop left still finishing is waited for, so that it cannot resume.
			if (_stoppedThread != null)
				_stoppedThread.Join();
			// Stop left it false, so it must be reset before the new worker's loops can run.
			_cont = true;
			IsDone = false;
			_portName = portName;
			_workThread = new Thread(new ThreadStart(ProgramProc));
            _workThread.Start();
            // IsRunning reads _workThread, so the notification is raised after the thread is
            // assigned.
            IsRunning = true;
        }

        public void RunDefault(string portName)
        {
        }

		//---------------------------------------------------
		// 쓰레드를 제거한다.
		//---------------------------------------------------
        public void Stop()
        {
			// Only clears the flags; the worker sees _cont at its loop checks and finishes on its
			// own, and this call does not wait for it (the next Run does).
			if (_workThread != null)
			{
				// ProgramProc's final wait polls this flag through Continue, so clearing it also
				// releases a worker that has already finished.
				_cont = false;
				_stoppedThread = _workThread;
				_workThread = null;

				// A finished run keeps its own status text.
				if (!IsDone)
					Status = "Stopping...";
			}
		}

        public void Cancel()
        {
			// do nothing
        }
    }
}
