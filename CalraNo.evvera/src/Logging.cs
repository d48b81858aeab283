using System.Diagnostics;

namespace CalraNo.Logging
{
    /// <summary>Well-known storage folders.</summary>
    public static class Database
    {
        /// <summary>The per-user local application data folder (%LOCALAPPDATA%, ~/.local/share).</summary>
        public static string AppDataLocal => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
    }

    /// <summary>Reports messages meant for the user to the trace listeners.</summary>
    public static class UserMessage
    {
        public static void Error(string title, string detail) => Trace.TraceError($"{title}: {detail}");
    }
}
