/*
 * Persists the manually added device list as an XML-serialized List<ManualDeviceSettings>, which
 * is always read and written as a whole. SaveSettings replaces the file with the list it receives,
 * and GetSavedSettings returns the full stored list, so callers load the list, change it and save
 * it entirely. Both methods share one lock. GenerateUniquePostfix and IsUnique pick a random
 * UniqueID that no entry of a given list already uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Diagnostics;

namespace Renrilin.Utilities
{
    /// <summary>
    /// Keeps the manually added devices in %LocalAppData%\Renrilin\ManualDeviceSettings.xml, which
    /// sits in a different folder from DeviceSettingsManager's file.
    /// </summary>
    public static class ManualDeviceSettingsManager
    {

        private static object syncRoot = new Object();

        

        /// <summary>
        /// No merge happens: whatever was saved before is replaced by exactly the entries in
        /// deviceList.
        /// </summary>
        public static void SaveSettings(List<ManualDeviceSettings> deviceList)
        {           
            lock (syncRoot)
            {
                try
                {

                    string appDataFolder = Environment.GetEnvironmentVariable("LocalAppData");
                    string tubebladesFolder = appDataFolder + "\\Renrilin\\ManualDeviceSettings.xml";
                    string folderState = appDataFolder + "\\Renrilin";
                    if (!Directory.Exists(folderState))
                    {
                        Directory.CreateDirectory(folderState);
                    }
                    if (!File.Exists(tubebladesFolder))
                    {
                        File.Create(tubebladesFolder).Close();
                        
                    }


                    
                    XmlSerializer serializer = new XmlSerializer(typeof(List<ManualDeviceSettings>));
                    // StreamWriter on a path truncates the existing file before the new list is
                    // written.
                    TextWriter writer = new StreamWriter(tubebladesFolder);             
                    serializer.Serialize(writer, deviceList);
                    writer.Close();

                }
                catch (Exception e)
                {
                    // Failures are traced and signalled with the Error_MDSM2_ prefix, and the
                    // caller is not told.
                    Trace.TraceError("Error_MDSM2_" + e.Message);
                    SignalSender.SendSignal("Error_MDSM2_" + e.Message);
                }

            }
        }


        /// <summary>
        /// Returns null when nothing has been saved, when the folder or file is missing, when the
        /// file is empty or unparsable, or on any exception; otherwise it returns the deserialized
        /// list, which can be empty.
        /// </summary>
        public static List<ManualDeviceSettings> GetSavedSettings()
        {

            lock (syncRoot)
            {
                try
                {

                    
                    string appDataFolder = Environment.GetEnvironmentVariable("LocalAppData");
                    string tubebladesFolder = appDataFolder + "\\Renrilin\\ManualDeviceSettings.xml";
                    string folderState = appDataFolder + "\\Renrilin";
                    //wenn es den nicht gibt dann wurd enocht nichts gespeichert
                    if (!Directory.Exists(folderState))
                    {
                        return null;
                        
                    }
                    if (!File.Exists(tubebladesFolder))
                    {
                        return null;

                    }

                    XmlSerializer serializer = new XmlSerializer(typeof(List<ManualDeviceSettings>));
                    FileStream fs = new FileStream(tubebladesFolder, FileMode.Open, FileAccess.Read, FileShare.Read);
                    List<ManualDeviceSettings> userList = null;
                    if (fs.Length != 0)
                    {
                        //das hier kann auch fehlschlagen
                        try
                        {

                            // Parse errors are swallowed, leaving userList null, and that null is
                            // what the caller receives.
                            userList = (List<ManualDeviceSettings>)serializer.Deserialize(fs);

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


                    return userList;

                   

                }
                catch (Exception e)
                {
                    // After logging, control falls through to the final return null.
                    Trace.TraceError("Error_MDSM3_" + e.Message);
                    SignalSender.SendSignal("Error_MDSM3_" + e.Message);
            

                }
            }


            return null;

        }


        /// <summary>
        /// Draws random values until IsUnique accepts one; with a null list the first draw is
        /// accepted.
        /// </summary>
        public static uint GenerateUniquePostfix(List<ManualDeviceSettings> deviceList)
        {
            uint idToApply = 0;
            Random r= new Random();
            do
            {
                // Random.Next excludes its upper bound, so values run from 1 to 99998. They are
                // always positive, so the uint cast keeps them unchanged.
                idToApply = (uint)r.Next(1, 99999);
 
            } while (!IsUnique(idToApply,deviceList));

            return idToApply;
        }

        //irgendeiner mit den selben uid sagt falsch
        public static bool IsUnique(uint rand,List<ManualDeviceSettings> deviceList)
        {
            // A null list has no entries to collide with, so any value counts as unique.
            if(deviceList==null) return true;
            foreach(ManualDeviceSettings mds in deviceList)
            {
                // The check stops at the first collision; for example, rand 42 against IDs {7, 42}
                // gives false, and against {7, 8} gives true.
                if(mds.UniqueID== rand) return false;
            }
            return true;
        }
             
    }
}
