using ApiSup.Models;
using SavapiHelper;
using SavapiNET;
using Setup;
using System;
using System.Net;

namespace Apc
{
    /// <summary>
    /// Checks whether a newer definitions (VDF) version is published at LabelSetup.UpdateLink than
    /// the one the engine has loaded, and tells its listeners.
    /// </summary>
    public class Updater
    {
        public delegate void UpdateResultNotifyServiceDelegate(bool available);
        public static event UpdateResultNotifyServiceDelegate UpdateResultNotifyServiceEvent;
        public event EventHandler<UpdateFinishedEventArgs> UpdateFinished;

        public void CheckUpdateAvailable()
        {
            bool available = false;
            try
            {
                using (var client = new WebClient())
                {
                    available = SavapiScanner.CompareVersions(client.DownloadString(LabelSetup.UpdateLink).Trim(),
                        Savapi.VdfVersion.ToString());
                }
            }
            catch (Exception exception)
            {
                LoggerApc.Write("Updater CheckUpdateAvailable: " + exception.Message);
            }
            UpdateFinished?.Invoke(this, new UpdateFinishedEventArgs { UpdateAvailable = available });
            UpdateResultNotifyServiceEvent?.Invoke(available);
        }
    }
}
