using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace FlashProgrammer
{
    /// <summary>
    /// Generic method without returu value and arguments.
    /// </summary>
    public delegate void EmptyDelegate();

    /// <summary>
    /// Generic delegate. Show key window and return key string.
    /// </summary>
    /// <returns>Key string.</returns>
    public delegate string ShowKeyWindowDelegate();
    /// <summary>
    /// Progress, status and time-left values are written by the transfer code while it runs, and
    /// Continue is polled by it so the transfer can be ended.
    /// </summary>
    public interface IProcessor : INotifyPropertyChanged
    {
        string Status { get; set; }
        bool CanStop { get; }
        int StatusCode { get; }
        double Progress { get; set; }
        string TimeLeftStr { get; set; }
        bool Indetermined { get; set; }
        bool IsRunning { get; set; }
        bool IsDone { get; set; }
        bool Continue { get; set; }
        bool CanCancel { get; set; }
        ObservableCollection<string> DescriptionList{ get;}
        ObservableCollection<string> ValueList { get;}

        void Run(string portName);
        void RunDefault(string portName);

        void Stop();
        void Cancel();

        ProcessorType ProcessorType { get; }
    }

    // Defines a type of the processor.
    // When processor is created, it is also defined its type
    // so we can see what kind of processor are we programming.
    public enum ProcessorType
    {
        /// <summary>
        /// Numbering starts at 0 and each later member increases by one, so any change to the order
        /// changes the stored values.
        /// </summary>
        AT91M55800A = 0,
        AT91SAM7SE32,
        M16C,
        R8C,
        RABBIT,
        AT91SAM9G25
    }

    /// <summary>
    /// Stellaris Commands
    /// </summary>
    public enum StellarisCommand
    {
        /// <summary>
        /// Ping
        /// </summary>
        Ping = 0x20,
        /// <summary>
        /// Get status
        /// </summary>
        GetStatus = 0x23,
        /// <summary>
        /// Download .bin file data
        /// </summary>
        Download = 0x21,
        /// <summary>
        /// Send data
        /// </summary>
        SendData = 0x24,
        /// <summary>
        /// Stop BSL
        /// </summary>
        Run = 0x22,
        /// <summary>
        /// Software reset
        /// </summary>
        Reset = 0x25,
        /// <summary>
        /// Command was successful
        /// </summary>
        Ack = 0xCC,
        /// <summary>
        /// Command failed
        /// </summary>
        Nack = 0x33,
    }
}
