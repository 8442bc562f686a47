/*
 * Provides shared test helpers: calling exporter steps by name through reflection, capturing
 * console output, reading only the log text an action appends, and finding a level by name. The
 * console writer, environment variables and log file are process-wide, so the assembly attribute
 * below runs the tests one at a time.
 */
using System.Reflection;
using Autodesk.Revit.DB;
using MelviTro.Core.UseCases.ToLanreniaExporter;

// The tests share the console, the environment and the log file: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelviTro.Tests;

internal static class TestSupport
{
    public static readonly string LogPath = Path.Combine(Path.GetTempPath(), "MelviTro.log");

    // Calls an exporter step the way Export calls it; private steps are reached by reflection.
    public static object? Step(this ToLanreniaExporter exporter, string name, params object[] args)
    {
        // Name alone picks the method, so an overloaded step would throw AmbiguousMatchException.
        // An unknown name leaves method null, which fails at the IsStatic check.
        var method = typeof(ToLanreniaExporter).GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!;
        try
        {
            return method.Invoke(method.IsStatic ? null : exporter, args);
        }
        catch (TargetInvocationException ex)
        {
            // Rethrowing the inner exception lets tests assert on the step's own exception type
            // instead of TargetInvocationException, at the cost of its original stack trace.
            throw ex.InnerException!;
        }
    }

    public static string CaptureConsole(Action action)
    {
        var original = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            // Restoring the writer in finally keeps a throwing action from leaving later tests
            // writing into this capture.
            Console.SetOut(original);
        }

        return output.ToString();
    }

    public static string ReadLogAfter(Action action)
    {
        // The length before the action is taken as a byte offset, and reading starts there, so
        // only newly appended text is returned. A missing file starts at 0, and ReadWrite sharing
        // allows reading while the file is open elsewhere.
        var before = File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;
        action();
        using var log = new FileStream(LogPath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite);
        log.Seek(before, SeekOrigin.Begin);
        return new StreamReader(log).ReadToEnd();
    }

    public static Level LevelNamed(this Document document, string name) =>
        new FilteredElementCollector(document).OfType<Level>().Single(l => l.Name == name);
}
