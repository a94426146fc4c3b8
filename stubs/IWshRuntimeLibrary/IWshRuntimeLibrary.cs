// A plain stand-in for the Windows Script Host COM types (IWshRuntimeLibrary) that
// OptionsViewController.SetStartup uses: a COM reference cannot build off Windows. Save() hands on
// to the real Windows Script Host (WScript.Shell, late-bound) where it exists, so Windows gets a
// real shortcut; elsewhere it writes a small text file at the shortcut's path holding the target,
// working folder and arguments, so that turning "launch at login" on and off creates and deletes a
// file there.
using System;
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string WorkingDirectory { get; set; }
        string Arguments { get; set; }
        void Save();
    }

    public class WshShell
    {
        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }
    }

    class WshShortcut : IWshShortcut
    {
        readonly string pathLink;

        public WshShortcut(string pathLink)
        {
            this.pathLink = pathLink;
        }

        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string Arguments { get; set; }

        public void Save()
        {
            // Mono has no COM activation: its GetTypeFromProgID throws rather than returning null.
            Type shellType = Environment.OSVersion.Platform == PlatformID.Win32NT ? Type.GetTypeFromProgID("WScript.Shell") : null;
            if (shellType != null)
            {
                dynamic shortcut = ((dynamic)Activator.CreateInstance(shellType)).CreateShortcut(pathLink);
                shortcut.TargetPath = TargetPath;
                shortcut.WorkingDirectory = WorkingDirectory;
                shortcut.Arguments = Arguments;
                shortcut.Save();
                return;
            }
            File.WriteAllLines(pathLink, new[] { "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory, "Arguments=" + Arguments });
        }
    }
}
