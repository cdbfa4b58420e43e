using System;

namespace ApiSup.Models
{
    public class UpdateFinishedEventArgs : EventArgs
    {
        public bool UpdateAvailable { get; set; }
    }
}
