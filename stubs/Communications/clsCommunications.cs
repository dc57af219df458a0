// Stand-in for the console's Communications.dll, which cannot be had here: it records what an
// application tells the console, and lets a test or a try raise the console's events on the
// instance that the application created.
using System;
using System.Collections.Generic;

namespace Communications
{
    public class clsCommunications
    {
        /// <summary>
        /// The instance created last, as ConnectToConsole made it.
        /// </summary>
        public static clsCommunications Last;

        /// <summary>
        /// The calls the application made, in order, with their arguments.
        /// </summary>
        public readonly List<string> Calls = new List<string>();

        public event Action<string> communication_OnError;
        public event Action communication_CloseApp;
        public event Action communication_CreateReport;
        public event Action<int> communication_GraphicsQualityChanged;
        public event Action<string, int> communication_DataReceived;

        public clsCommunications()
        {
            Last = this;
        }

        public void initialize(string product, string application, string userAccount, bool flag)
        {
            Calls.Add(string.Join("|", "initialize", product, application, userAccount, flag));
        }

        public void appClosed()
        {
            Calls.Add("appClosed");
        }

        public void reportGenerated()
        {
            Calls.Add("reportGenerated");
        }

        public void changeGraphicsQuality(int quality)
        {
            Calls.Add("changeGraphicsQuality|" + quality);
        }

        public void RaiseError(string error)
        {
            communication_OnError(error);
        }

        public void RaiseCloseApp()
        {
            communication_CloseApp();
        }

        public void RaiseCreateReport()
        {
            communication_CreateReport();
        }

        public void RaiseGraphicsQualityChanged(int quality)
        {
            communication_GraphicsQualityChanged(quality);
        }

        public void RaiseDataReceived(string data, int userIndex)
        {
            communication_DataReceived(data, userIndex);
        }
    }
}
