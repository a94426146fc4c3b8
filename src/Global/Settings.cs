/*
 * Holds process-wide statics shared across the program: mutable startup and shutdown flags,
 * pass-through accessors for the generated application settings and the running WPF Application,
 * and a slot for the shared SystemController.
 */
namespace Global {
  internal static class GlobalFlags
  {
    public static bool Closing = false;
    /// <summary>
    /// Set by the entry point when any argument equals SILENT, ignoring case.
    /// </summary>
    public static bool SilentStart = false;
    public static bool IsIsolated = false;
    public static bool StopRemoteZeroConf = false;
  }

  internal class Settings
  {
    public static TuneRelay.Properties.Settings Default
    {
      get
      {
        return TuneRelay.Properties.Settings.Default;
      }
    }
  }

  internal class App
  {
    public static System.Windows.Application Current
    {
      get
      {
        return System.Windows.Application.Current;
      }
    }
  }

  internal static class SystemComponents
  {
    public static TuneRelay.SystemController SystemController { get; set; }
  }
}
