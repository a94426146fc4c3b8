/*
 * Plain data holders for per-device settings, with no validation or logic of their own.
 * DeviceSettings keeps a device's names, volume, channel, DSP delay, stored password, auto-connect
 * and hidden flags. ManualDeviceSettings keeps the addressing needed to reach a device directly:
 * an IP address as text, a port, a numeric ID, and encryption and digest-authentication flags.
 * Both are marked Serializable, so their fields can be written out and read back whole.
 */
using System;

namespace Renrilin.Utilities
{
    /// <summary>
    /// Serializable formatters store the private backing fields by name, so renaming a field stops
    /// older saved data from mapping onto it.
    /// </summary>
    [Serializable]
    public class DeviceSettings
    {
        /// <summary>
        /// Volume and DSPDelay accept any int; no range is enforced here.
        /// </summary>
        private int volume; //Volume
        public int Volume { get { return volume; } set { volume = value; } }
        private string fullName; //FullName
        public string FullName { get { return fullName; } set { fullName = value; } }
        private string name; //Name
        public string Name { get { return name; } set { name = value; } }
        private bool autoConnect; //AutoConnect
        public bool AutoConnect { get { return autoConnect; } set { autoConnect = value; } }
        private string password; //Password
        public string Password { get { return password; } set { password = value; } }
        private string channel; //Channel
        public string Channel { get { return channel; } set { channel = value; } }
        private int dspDelay; //DSPDelay
        public int DSPDelay { get { return dspDelay; } set { dspDelay = value; } }
        private bool isHidden; //IsHidden
        public bool IsHidden { get { return isHidden; } set { isHidden = value; } }
    }

    [Serializable]
    public class ManualDeviceSettings
    {
        private string fullName; //FullName
        public string FullName { get { return fullName; } set { fullName = value; } }

        private string ipAddress; //IPAddress
        /// <summary>
        /// The address stays unparsed text, so a malformed value is only caught by whatever uses
        /// it.
        /// </summary>
        public string IPAddress { get { return ipAddress; } set { ipAddress = value; } }

        private uint uniqueId; //UniqueID
        public uint UniqueID { get { return uniqueId; } set { uniqueId = value; } }

        /// <summary>
        /// The ushort type bounds the port to 0–65535.
        /// </summary>
        private ushort port; //Port
        public ushort Port { get { return port; } set { port = value; } }

        private bool encryption; //Encryption
        public bool Encryption { get { return encryption; } set { encryption = value; } }

        private bool digestAuth; //DigestAuth
        public bool DigestAuth { get { return digestAuth; } set { digestAuth = value; } }
    }
}
