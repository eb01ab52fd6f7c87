/*
 * Writes timestamped log lines to the console and appends them to launcher.log in the per-user
 * local data folder. A lock serializes the file writes, and any error while writing the file is
 * swallowed.
 */
namespace Quavimex.Client;

public static class Log
{
    public static readonly string Dir = Path.Combine(
        // Create: off Windows a missing data folder would otherwise give "" and a relative path.
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "Quavimex");

    private static readonly string LogFile = Path.Combine(Dir, "launcher.log");
    private static readonly Lock Gate = new();

    /// <summary>
    /// Each level string is five characters wide ("INFO ", "WARN ", "ERROR"), so the message column
    /// lines up in every entry.
    /// </summary>
    public static void Info(string msg) => Write("INFO ", msg);
    public static void Warn(string msg) => Write("WARN ", msg);
    public static void Error(string msg) => Write("ERROR", msg);

    private static void Write(string level, string msg)
    {
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {msg}";
        Console.WriteLine(line);
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Dir);
                File.AppendAllText(LogFile, line + Environment.NewLine);
            }
        }
        catch
        {
        }
    }
}
