/*
 * Holds a network device's details and derives its Online/Offline status from the time since its
 * last contact.
 */
using System;

namespace PelvaNix
{
    public class Device
    {
        public string DeviceName { get; set; }
        public string IPAdresse { get; set; }
        public string Status { get; set; }
        public DateTime LastContact { get; set; }
        public string Progress { get; set; }

        public void UpdateStatus()
        {
            var timeDifference = DateTime.Now - LastContact;
            // The check is inclusive, so contact 60 seconds ago reads Online and 61 seconds ago
            // reads Offline.
            Status = timeDifference.TotalMinutes <= 1 ? "Online" : "Offline";
        }
    }
}
