using System;
using System.IO;

namespace MelviTro.Core;

// Zápis do logu MelviTro.log v dočasné složce, jeden řádek s časem na zprávu.
public static class Logging
{
    private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "MelviTro.log");

    public static void Information(string message) => Write("INFO", message);

    public static void Error(string message, Exception ex) => Write("ERROR", $"{message}: {ex}");

    private static void Write(string level, string text) =>
        File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {text}{Environment.NewLine}");
}
