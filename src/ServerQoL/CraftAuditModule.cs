/*
 * On the server, receives craft and upgrade reports that clients send over a routed RPC, checks
 * them, and writes each accepted report as one pipe-separated line. The line goes to a daily UTC
 * log file under the BepInEx root and to the plugin log. RegisterRpc has to run after
 * ZRoutedRpc.instance exists.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;

namespace SolvaVik.ServerQoL
{
  internal static class CraftAuditModule
  {
    internal const string ReportRpc = "RHSQOL_CraftAudit_v1";
    private static readonly object FileLock = new object();
    private static readonly FieldInfo SocketField = AccessTools.Field(typeof(ZNetPeer), "m_socket");

    internal static void RegisterRpc()
    {
      if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.Register<ZPackage>(ReportRpc, OnReport);
    }

    internal static void Clear()
    {
    }

    /// <summary>
    /// Accepts reports only from ready peers that OwnerAutomationBridge finds. Fields are read in a
    /// fixed order: version, action, key, display, amount, old level, new level, station. A short
    /// or corrupt package throws during reading and is logged as a warning. Values outside the
    /// checked ranges are dropped without logging.
    /// </summary>
    private static void OnReport(long sender, ZPackage report)
    {
      Plugin plugin = Plugin.Instance;
      if (plugin == null || !Plugin.IsServer() || !plugin.CraftAuditEnabledValue || report == null) return;

      ZNetPeer peer = OwnerAutomationBridge.FindPeer(sender);
      if (peer == null || !peer.IsReady()) return;

      try
      {
        int version = report.ReadInt();
        string action = Clean(report.ReadString(), 16);
        string key = Clean(report.ReadString(), 128);
        string display = Clean(report.ReadString(), 128);
        int amount = report.ReadInt();
        int oldLevel = report.ReadInt();
        int newLevel = report.ReadInt();
        string station = Clean(report.ReadString(), 128);

        if (version != 1) return;
        if (action != "CRAFT" && action != "UPGRADE") return;
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(display)) return;
        if (amount < 1 || amount > 10000) return;
        if (oldLevel < 0 || oldLevel > 100 || newLevel < 0 || newLevel > 100) return;

        string playerName = Clean(peer.m_playerName, 80);
        if (string.IsNullOrWhiteSpace(playerName)) playerName = "UnknownPlayer";
        string host = Clean(ResolveHost(peer), 128);
        // The sender's socket host name is logged when it can be read; otherwise the numeric peer
        // id is logged.
        string player = string.IsNullOrWhiteSpace(host) ? "peer=" + sender : "host=" + Quote(host);
        // An upgrade records the quality change, for example "quality=2->3"; a craft records
        // "qty=" plus the amount.
        string detail = action == "UPGRADE" ? "quality=" + oldLevel + "->" + newLevel : "qty=" + amount;
        string line = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'") +
                      " | " + action +
                      " | player=" + Quote(playerName) +
                      " | " + player +
                      " | item=" + Quote(display) +
                      " | itemKey=" + Quote(key) +
                      " | " + detail +
                      " | station=" + Quote(string.IsNullOrWhiteSpace(station) ? "Unknown" : station);

        Append(line);
        plugin.LogCraftAudit(line);
      }
      catch (Exception ex)
      {
        plugin.LogCraftAuditWarning("Rejected malformed craft report: " + ex.Message);
      }
    }

    /// <summary>
    /// The lock serialises appends from concurrent reports. The file name comes from the current
    /// UTC date, so entries roll over to a new file at UTC midnight.
    /// </summary>
    private static void Append(string line)
    {
      string folder = Path.Combine(Paths.BepInExRootPath, "SolvaVikLogs");
      string path = Path.Combine(folder, "CraftingAudit-" + DateTime.UtcNow.ToString("yyyy-MM-dd") + ".log");
      lock (FileLock)
      {
        Directory.CreateDirectory(folder);
        File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
      }
    }

    /// <summary>
    /// Reads the private m_socket field by reflection and calls a parameterless GetHostName on
    /// whatever socket type is present; any missing member or exception gives an empty string.
    /// </summary>
    private static string ResolveHost(ZNetPeer peer)
    {
      try
      {
        object socket = SocketField == null ? null : SocketField.GetValue(peer);
        if (socket == null) return string.Empty;
        MethodInfo method = socket.GetType().GetMethod("GetHostName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        if (method == null) return string.Empty;
        object value = method.Invoke(socket, null);
        return value == null ? string.Empty : value.ToString();
      }
      catch
      {
        return string.Empty;
      }
    }

    private static string Clean(string value, int max)
    {
      if (string.IsNullOrEmpty(value)) return string.Empty;
      // Line breaks and '|' are replaced so a value can neither split the log line nor add a field
      // separator; "a|b\n" becomes "a/b".
      string cleaned = value.Replace("\r", " ").Replace("\n", " ").Replace("|", "/").Trim();
      if (cleaned.Length > max) return cleaned.Substring(0, max);
      return cleaned;
    }

    /// <summary>
    /// Wraps the value in double quotes and turns inner double quotes into single quotes; null
    /// becomes "".
    /// </summary>
    private static string Quote(string value)
    {
      return "\"" + (value ?? string.Empty).Replace("\"", "'") + "\"";
    }
  }
}
