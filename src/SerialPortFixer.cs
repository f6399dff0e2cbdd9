using System;
using System.IO.Ports;

namespace FlashProgrammer
{
    /// <summary>
    /// Resets a serial port before a run by opening and closing it once.
    /// </summary>
    public static class SerialPortFixer
    {
        /// <summary>
        /// Opens the named port and closes it again. A port that can't be opened throws to the
        /// caller.
        /// </summary>
        public static void Execute(string portName)
        {
            using (SerialPort port = new SerialPort(portName))
            {
                port.Open();
                port.Close();
            }
        }
    }
}
