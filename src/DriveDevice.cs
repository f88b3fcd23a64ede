/*
 * Pairs a DriveBits value with a device path string; DeviceId starts empty and is the only
 * property callers can change afterwards.
 */
using System;
namespace ZENTAVIK.SELNELIX.PassageDrive
{
    [Serializable()]
    public class DriveDevice
    {
        public DriveBits Drive { get; private set; }
        public string Device { get; private set; }
        public string DeviceId { get; set; }
        public DriveDevice(DriveBits drive, string devicePath)
        {
            Drive = drive;
            Device = devicePath;
            // Initial values.
            DeviceId = String.Empty;
        }
    }
}
