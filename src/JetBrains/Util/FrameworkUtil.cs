using System.Runtime.InteropServices;

namespace JetBrains.Util
{
  public static class FrameworkUtil
  {
    /// <summary>
    /// The name and version of the runtime this process runs on.
    /// </summary>
    public static string DetectVersion()
    {
      return RuntimeInformation.FrameworkDescription;
    }
  }
}
