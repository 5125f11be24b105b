/*
 * Writes a message to the console, prefixed with the caller's file name and line number.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

public class LogHelper
{
    public  static void Log(string message, [CallerFilePath] string? file = null, [CallerLineNumber] int line = 0)
    {
        Console.WriteLine($"{Path.GetFileName(file)} ({line}): {message}");
    }
}
