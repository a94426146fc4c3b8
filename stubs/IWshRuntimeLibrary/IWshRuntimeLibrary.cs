// A plain stand-in for the Windows Script Host COM types (IWshRuntimeLibrary) that
// OptionsViewController.SetStartup uses: a COM reference cannot build off Windows. Save() writes a
// small text file at the shortcut's path holding the target, working folder and arguments, so that
// turning "launch at login" on and off creates and deletes a file there.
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
            File.WriteAllLines(pathLink, new[] { "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory, "Arguments=" + Arguments });
        }
    }
}
