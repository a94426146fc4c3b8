/*
 * Stores per-device settings as one XML-serialized List<DeviceSettings> in
 * %LocalAppData%\TuneRelay\DeviceSettings.xml, with entries matched by FullName. GetSettings loads
 * the whole list and returns the entry whose FullName matches. SaveSettings loads the same list,
 * replaces any matching entry with the updated object and rewrites the whole file. Both work under
 * one shared lock. Exceptions outside deserialization are traced, passed to
 * SignalSender.SendSignal with an Error_DSM prefix, and not rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Diagnostics;

namespace Renrilin.Utilities
{
    public static class DeviceSettingsManager
    {

        /// <summary>
        /// Lock shared by GetSettings and SaveSettings, so that through this class the file is not
        /// read while the same process is rewriting it.
        /// </summary>
        private static object syncRoot = new Object();

        

        /// <summary>
        /// Returns null in any of these cases: the file is missing, empty or unparsable; no entry
        /// matches; or an exception occurs.
        /// </summary>
        public static DeviceSettings GetSettings(string fullName)
        {
            try
            {
                lock (syncRoot)
                {
                    string appDataFolder = Environment.GetEnvironmentVariable("LocalAppData");
                    string tubebladesFolder = appDataFolder + "\\TuneRelay\\DeviceSettings.xml";

                    if (!File.Exists(tubebladesFolder))
                    {
                        return null;
                    }
                    XmlSerializer serializer = new XmlSerializer(typeof(List<DeviceSettings>));
                    FileStream fs = new FileStream(tubebladesFolder, FileMode.Open, FileAccess.Read, FileShare.Read);
                    List<DeviceSettings> deviceSettingsList = null;
                    // A zero-length file, such as one left by File.Create in SaveSettings, skips
                    // deserialization, so the list stays null and the method returns null.
                    if (fs.Length != 0)
                    {
                        //das hier kann auch fehlschlagen
                        try
                        {

                            // Malformed XML throws here and is swallowed, so to the caller a
                            // corrupt file looks the same as having no saved settings.
                            deviceSettingsList = (List<DeviceSettings>)serializer.Deserialize(fs);
                        
                        }
                        catch (Exception)
                        {
                        }
                    
                    }
                    try
                    {
                        // Any failure to close is ignored so it cannot replace the lookup result.
                        fs.Close();
                    }
                    catch { }

                    if (deviceSettingsList == null)
                    {
                        
                        return null;

                    }

                    return FindDeviceSettingsInList(deviceSettingsList,fullName);

                }
            }
            catch(Exception e)
            {
                // Other failures, such as access being denied, are traced and signalled, and the
                // caller gets null.
                Trace.TraceError("Error_DSM_"+e.Message);
                SignalSender.SendSignal("Error_DSM_"+e.Message);
                return null;
            }


        }

        /// <summary>
        /// Replaced entries move to the end of the list; for example, saving a new B into [A,B,C]
        /// writes [A,C,B].
        /// </summary>
        public static void SaveSettings(DeviceSettings updatedDeviceSettings)
        {


            


            // The lock covers the whole read and write, so two concurrent saves in this process
            // cannot each load the old list and drop the other's change.
            lock (syncRoot)
            {
                try
                {

                    

                    string appDataFolder = Environment.GetEnvironmentVariable("LocalAppData");
                    string tubebladesFolder = appDataFolder + "\\TuneRelay\\DeviceSettings.xml";
                    string folderState = appDataFolder + "\\TuneRelay";
                    if (!Directory.Exists(folderState))
                    {
                        Directory.CreateDirectory(folderState);
                    }
                    // The empty file lets the FileMode.Open below succeed, and the zero-length
                    // check then skips deserialization.
                    if (!File.Exists(tubebladesFolder))
                    {
                        File.Create(tubebladesFolder).Close();
                        
                    }

                    XmlSerializer serializer = new XmlSerializer(typeof(List<DeviceSettings>));
                    FileStream fs = new FileStream(tubebladesFolder, FileMode.Open, FileAccess.Read, FileShare.Read);
                    List<DeviceSettings> deviceSettingsList = null;
                    if (fs.Length != 0)
                    {
                        //das hier kann auch fehlschlagen
                        try
                        {

                            // If the content cannot be parsed, the list stays null and is replaced
                            // by an empty one below, so this save writes a file holding only the
                            // updated entry.
                            deviceSettingsList = (List<DeviceSettings>)serializer.Deserialize(fs);

                        }
                        catch (Exception)
                        {
                        }

                    }
                    try
                    {
                        fs.Close();
                    }
                    catch { }

                    if (deviceSettingsList == null)
                    {

                        deviceSettingsList = new List<DeviceSettings>();

                    }

                    //gibt es schon eien das passt
                    DeviceSettings existingDevice = FindDeviceSettingsInList(deviceSettingsList, updatedDeviceSettings.FullName);
                    
                    //ja löschen  und neu einfügen
                    if (existingDevice != null)
                    {
                        // Only one entry is removed per save, because the lookup returns the first
                        // match.
                        deviceSettingsList.Remove(existingDevice);
                    }
                    
                    deviceSettingsList.Add(updatedDeviceSettings);

                    // StreamWriter opens the path for writing and truncates it, which needs fs
                    // closed first, since fs was opened allowing other handles only to read.
                    TextWriter writer = new StreamWriter(tubebladesFolder);             
                    serializer.Serialize(writer, deviceSettingsList);
                    writer.Close();

                }
                catch (Exception e)
                {
                    // Serialization and write errors end here, and the caller receives no
                    // indication of failure.
                    Trace.TraceError("Error_DSM2_" + e.Message);
                    SignalSender.SendSignal("Error_DSM2_" + e.Message);
                }

            }
        }

        /// <summary>
        /// A linear search returns the first element whose FullName equals the argument by ordinal,
        /// case-sensitive comparison, or null if none does; a null FullName matches an entry whose
        /// FullName is also null.
        /// </summary>
        private static DeviceSettings FindDeviceSettingsInList(List<DeviceSettings> DeviceSettingsList, string FullName)
        {

            foreach (DeviceSettings deviceSetting in DeviceSettingsList)
            {
                if (FullName == deviceSetting.FullName)
                {
                    return deviceSetting;
                }
            }

            return null;
        }
    }
}
