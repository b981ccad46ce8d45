using System;
using Galvira.Util;

namespace Galvira.SubFileSystem
{
  /// <summary>
  /// Time stamps (seconds since 1970-01-01 UTC) and GUIDs for the wallet model.
  /// </summary>
  public static class SubUtil
  {
    static readonly DateTime g_tEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The current time as seconds since 1970-01-01 UTC.
    /// </summary>
    public static long GetTimeStamp()
    {
      return (long)(DateTime.UtcNow - g_tEpoch).TotalSeconds;
    }

    public static Guid GenerateGUID()
    {
      return Guid.NewGuid();
    }

    /// <summary>
    /// Turns a time stamp into a UTC DateTime.
    /// </summary>
    public static DateTime ConvertTimeStamp(int nTimeStamp)
    {
      return g_tEpoch.AddSeconds(nTimeStamp);
    }

    /// <summary>
    /// Turns a DateTime into a time stamp. A local time is converted to UTC first; an unspecified
    /// one is taken as UTC.
    /// </summary>
    public static int ConvertDateTime(DateTime tDateTime)
    {
      return (int)(TimeHelper.ToUtc(tDateTime) - g_tEpoch).TotalSeconds;
    }
  }
}
