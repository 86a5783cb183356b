/*
 * Holds shared constants: the product's display name and birth date, a wildcard value, and the
 * names of environment variables for the agent's temp folder, log file, authentication check and
 * remote stream compression.
 */
using System;

namespace JetBrains.Profiler.Util
{
  /// <summary>
  /// The product's name and birth date, for the title and copyright.
  /// </summary>
  public static class Defines
  {
    public const string ProductDisplayName = "Profiler";
    public static readonly DateTime DateTimeProductBirth = new DateTime(2004, 1, 1);
  }
  public static class EnvVarsConstants
  {
    public const string AnyFile = "*";
  }
  public static class EnvVarsNames
  {
    public const string JetbrainsAgentTemp = "JETBRAINS_PROFILER_AGENT_TEMP";
    public const string JetbrainsAgentLogFile = "JETBRAINS_PROFILER_AGENT_LOG_FILE";
    public const string JetbrainsAgentCheckAuth = "JETBRAINS_PROFILER_AGENT_CHECK_AUTHENTICATION";
    public const string JetbrainsRemoteStreamCompression = "JETBRAINS_PROFILER_REMOTE_STREAM_COMPRESSION";
    /// <summary>
    /// A separate variable from the compression switch above, so the threshold can be set on its
    /// own.
    /// </summary>
    public const string JetbrainsRemoteStreamCompressionThreshold = "JETBRAINS_PROFILER_REMOTE_STREAM_COMPRESSION_THRESHOLD";
  }
}
