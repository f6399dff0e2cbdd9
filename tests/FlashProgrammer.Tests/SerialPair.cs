/*
 * Test helpers for the serial transfers. SerialPair runs socat to create two linked
 * pseudo-terminals in a temporary directory and opens a SerialPort on each, so bytes written on
 * one end arrive on the other; Dispose tears all of it down. TestProcessor implements IProcessor
 * with plain properties, so a transfer can set its status and progress and a test can clear
 * Continue to stop it. These helpers need socat on the PATH.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using FlashProgrammer;

namespace FlashProgrammer.Tests
{
    /// <summary>
    /// Two linked ptys made by socat, each opened as a SerialPort: one for the sender under test,
    /// one for the receiver the test plays.
    /// </summary>
    sealed class SerialPair : IDisposable
    {
        /// <summary>
        /// Each pair gets its own directory, so the fixed link names sender and receiver never
        /// clash between tests.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("pty").FullName;
        private readonly Process _socat;

        public SerialPort Sender { get; }
        public SerialPort Receiver { get; }

        public SerialPair()
        {
            string sender = Path.Combine(_dir, "sender");
            string receiver = Path.Combine(_dir, "receiver");
            // rawer puts each pty in raw mode without echo, so binary frames pass unchanged; link
            // creates a symlink at each path.
            _socat = Process.Start("socat", $"pty,rawer,link={sender} pty,rawer,link={receiver}");
            // socat creates the links asynchronously, so this waits up to 100 × 50 ms = 5 s for
            // both; if they never appear, the Open calls below fail.
            for (int i = 0; i < 100 && !(File.Exists(sender) && File.Exists(receiver)); i++)
                Thread.Sleep(50);

            // A read that stalls for 5 s throws TimeoutException; the receiver task in XModemTests
            // uses this to end.
            Sender = new SerialPort(sender) { ReadTimeout = 5000 };
            Receiver = new SerialPort(receiver) { ReadTimeout = 5000 };
            Sender.Open();
            Receiver.Open();
        }

        public byte[] ReadReceiver(int count)
        {
            byte[] buffer = new byte[count];
            // Read can return fewer bytes than asked for, so this loops until count bytes have
            // arrived; a timeout throws out of the loop.
            for (int read = 0; read < count; )
                read += Receiver.Read(buffer, read, count - read);
            return buffer;
        }

        public void Dispose()
        {
            Sender.Dispose();
            Receiver.Dispose();
            // The ports are closed before socat is killed, and the process is awaited before its
            // directory is deleted.
            _socat.Kill();
            _socat.WaitForExit();
            Directory.Delete(_dir, true);
        }
    }

    /// <summary>
    /// The transfer's parent: it holds what the transfer sets and the Continue flag it polls.
    /// </summary>
    class TestProcessor : IProcessor
    {
        /// <summary>
        /// The accessors discard handlers, so no property change is ever reported.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }
        public string Status { get; set; }
        public bool CanStop => true;
        public int StatusCode => 0;
        public double Progress { get; set; }
        public string TimeLeftStr { get; set; }
        public bool Indetermined { get; set; }
        public bool IsRunning { get; set; }
        public bool IsDone { get; set; }
        /// <summary>
        /// Continue starts true, so a transfer keeps going until a test clears it.
        /// </summary>
        public bool Continue { get; set; } = true;
        public bool CanCancel { get; set; }
        public ObservableCollection<string> DescriptionList { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> ValueList { get; } = new ObservableCollection<string>();
        public ProcessorType ProcessorType => ProcessorType.AT91SAM9G25;
        public void Run(string portName) { }
        public void RunDefault(string portName) { }
        public void Stop() { }
        public void Cancel() { }
    }
}
