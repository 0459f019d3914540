/*
 * Writes a plain-text crash report and swallows every error it hits while doing so. The report
 * holds the UTC time, the assembly version and the OS version. It then covers the exception and at
 * most two inner exceptions, each with its type name, its HRESULT and up to six stack frames from
 * this assembly. The report is written to a ".new" file first and then moved over
 * "native-load-failure.txt", so a reader sees either the previous report or a complete new one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace App.Core;

static class CrashReporter
{
    internal static void WriteReport(string directory, Exception exception)
    {
        try
        {
            Assembly assembly = typeof(CrashReporter).Assembly;
            var lines = new List<string>
            {
                $"utc={DateTimeOffset.UtcNow:O}",
                $"version={assembly.GetName().Version}",
                $"os={Environment.OSVersion.Version}"
            };
            Exception? current = exception;
            // The depth cap of three covers the outer exception plus at most two inner ones. A
            // deeper chain is cut off here.
            for (int depth = 0; current is not null && depth < 3; depth++, current = current.InnerException)
            {
                lines.Add($"{current.GetType().Name} hresult=0x{current.HResult:X8}");
                // Passing false skips file and line info. Only frames whose method is declared in
                // this assembly are kept, so the method and its type are non-null in the next
                // line.
                foreach (MethodBase method in new StackTrace(current, false).GetFrames().Select(static frame => frame.GetMethod())
                             .Where(method => method?.DeclaringType?.Assembly == assembly).Take(6))
                    lines.Add(method!.DeclaringType!.FullName + "." + method.Name);
            }
            Directory.CreateDirectory(directory);
            string destination = Path.Combine(directory, "native-load-failure.txt");
            File.WriteAllLines(destination + ".new", lines);
            File.Move(destination + ".new", destination, true);
        }
        catch { }
    }
}
