using System;
using System.Windows;
using Logs;

namespace FlashProgrammer
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public String ArgsFileName { get; set; }
        public String ArgsComPort { get; set; }
        public bool SilentMode { get; set; }

        /// <summary>
        /// Any argument turns on silent mode. The first argument is the firmware file. A port is
        /// taken only when exactly two arguments are given; otherwise ArgsComPort stays null.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            SilentMode = false;

            //if there is at lease one parameter
            if (e.Args != null)
            {
                //first parameter is file name
                if (e.Args.Length >= 1)
                {
                    ArgsFileName = e.Args[0];
                    ArgsComPort = null;

                    SilentMode = true;
                }

                //second parameter is optional, just in case you want to override
                //what was set in HDF file -- which is what the command-line
                //option was replacing. I don't think it's necessary, but I make
                //the code flexible to be able to enable it anyway.
                if (e.Args.Length == 2)
                {
                    ArgsComPort = e.Args[1];
                }
            }
        }
    }
}
