/*
 * A measurement device whose status comes from its last contact.
 */
using System;

namespace PelvaNix
{
    public class Device
    {
        public string? DeviceName { get; set; }
        public string? IPAdresse { get; set; }
        public string? Status { get; set; }
        public DateTime LastContact { get; set; }
        public string? Progress { get; set; }
        // Methode zum Überprüfen des Status
        public void UpdateStatus()
        {
            // Uses local time, so LastContact must be local. A contact at most one minute ago, or
            // in the future, counts as Online; the default MinValue gives Offline.
            var timeDifference = DateTime.Now - LastContact;
            if (timeDifference.TotalMinutes <= 1)
            {
                this.Status = "Online";
            }
            else
            {
                this.Status = "Offline";
            }
        }
    }
}
