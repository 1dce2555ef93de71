/*
 * Reads the DNN database version, connection string, database owner and object qualifier once, in
 * the static constructor, and exposes them as static properties that only this assembly can
 * reassign.
 */
using DotNetNuke.Common;
using DotNetNuke.Common.Utilities;

namespace SelteRo.Common.Dnn
{
  public static class DnnConfig
  {
    public static System.Version Version { get; internal set; }
    public static string ConnStr { get; internal set; }
    public static string DbOwner { get; internal set; }
    public static string ObjQualifier { get; internal set; }

    static DnnConfig()
    {
      // Any exception is swallowed, so properties after the failing read stay null; for example,
      // if the connection string read throws, Version keeps its value while ConnStr, DbOwner and
      // ObjQualifier remain null.
      try
      {
        Version = Globals.DataBaseVersion;
        ConnStr = DotNetNuke.Common.Utilities.Config.GetConnectionString();
        DbOwner = DotNetNuke.Common.Utilities.Config.GetDataBaseOwner();
        ObjQualifier = DotNetNuke.Common.Utilities.Config.GetObjectQualifer();
      }
      catch
      { }
    }
  }
}
