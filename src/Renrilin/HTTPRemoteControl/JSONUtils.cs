/*
 * Builds JSON strings for the HTTP remote control from the device controller's state and parses
 * command JSON sent to it. The nested classes are plain shapes whose public property names
 * JavaScriptSerializer uses as JSON keys; the Get methods copy values into them and serialize.
 * Methods return null when the controller is not alive or the argument is null. GetDevices and
 * GetCommandDictionary also return null after logging any exception they catch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Web.Script.Serialization;

namespace Renrilin.HTTPRemoteControl
{
    class JSONUtils
    {
        /// <summary>
        /// Property names become the JSON keys, so renaming one changes the output.
        /// </summary>
        class JSONDevice
        {
            public string ID { get; set; }
            public string Name { get; set; }
            public int Volume { get; set; }
            public string Status { get; set; }
            public string SubState { get; set; }
            public bool Buffering { get; set; }
            public int BufferingPercent { get; set; }
            
        }
        class JSONStreamingMode
        {
            public string StreamingMode { get; set; }
            public int BufferSize { get; set; }
        }
        class JSONCaptureMode
        {
            public string CaptureMode { get; set; }
            public string Virtual_IN_ID { get; set; }
            public string Virtual_OUT_ID { get; set; }
            public string Specific_ID { get; set; }
            public bool CanModify { get; set; }
        }
        class VideoPlayer
        {
            public bool IsBusy { get; set; }
        }
        class LicenseInfo
        {
            public bool IsUnlocked { get; set; }
        }
        class MasterInfo
        {
           
            public bool IsEnabled { get; set; }
            public string Status { get; set; }
            public int Volume { get; set; }

        }

        /// <summary>
        /// Serializes each non-hidden device, in the controller's order, as one JSON array. With no
        /// visible devices the result is an empty array, not null.
        /// </summary>
        public static string GetDevices()
        {
            try
            {
                if (!DeviceController.IsInstanceAlive())
                {
                    return null;
                }
                List<JSONDevice> Devices = new List<JSONDevice>();
                JSONDevice d;

                foreach (AirplayDevice ad in DeviceController.Instance.Devices)
                {
                    if (ad.IsHidden == false)
                    {
                        d = new JSONDevice();

                        // ID carries the device's full name while Name carries its name.
                        d.ID = ad.FullName;
                        d.Name = ad.Name;
                        // Status and SubState are sent as text via ToString.
                        d.Status = ad.Status.ToString();
                        d.Volume = ad.Volume;
                        d.SubState = ad.SubState.ToString();
                        d.Buffering = ad.Buffering;
                        d.BufferingPercent =  ad.BufferingPercent;
                        Devices.Add(d);
                    }
                }
                JavaScriptSerializer js = new JavaScriptSerializer();
                string res = js.Serialize(Devices);
                return res;
            }
            catch(Exception ex)
            {
                Trace.WriteLine("JSONUtils: Exception in GETDEVICES:" + ex.Message);
            }
            return null;
        }


        /// <summary>
        /// Same fields as one element of GetDevices, serialized as a single object. Unlike
        /// GetDevices it neither skips hidden devices nor catches exceptions.
        /// </summary>
        public static string GetDevice(AirplayDevice device)
        {
            if (device == null)
            {
                return null;
            }
            JSONDevice d = new JSONDevice();

            d.ID = device.FullName;
            d.Name = device.Name;
            d.Status = device.Status.ToString();
            d.Volume = device.Volume;
            d.SubState = device.SubState.ToString();
            d.Buffering = device.Buffering;
            d.BufferingPercent = device.BufferingPercent;
           
            JavaScriptSerializer js = new JavaScriptSerializer();
            string res = js.Serialize(d);
            return res;
        }

        /// <summary>
        /// Master panel state, controller status and master volume as one JSON object.
        /// </summary>
        public static string GetMasterInfo()
        {
            MasterInfo s = new MasterInfo();
            if (!DeviceController.IsInstanceAlive())
            {
                return null;
            }
            s.IsEnabled = DeviceController.Instance.ShowMasterPanel;
            s.Status = DeviceController.Instance.Status.ToString();
            s.Volume = DeviceController.Instance.MasterVolume;

            JavaScriptSerializer js = new JavaScriptSerializer();
            string res = js.Serialize(s);
            return res;
        }
        /// <summary>
        /// Parses a JSON object into string keys and string values; any exception is logged and
        /// gives null.
        /// </summary>
        public static Dictionary<string,string> GetCommandDictionary(string json)
        {
            try
            {
                JavaScriptSerializer js = new JavaScriptSerializer();
                Dictionary<string, string> res = js.Deserialize<Dictionary<string, string>>(json);
                return res;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("JSONUtils: Exception in GetCommandDictionary:" + ex.Message);
            }
            return null;
         }


    }
}
