// Stand-in for the ClassicUO game client (the real client can't be had here). The launcher starts
// ClassicUO/ClassicUO.exe from its folder; this exe only records that start (time, arguments and
// working folder) into started.txt beside itself, then exits.
using System;
using System.IO;

internal static class Program
{
    private static void Main(string[] args)
    {
        var record = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "started.txt");
        File.AppendAllText(record, $"{DateTime.Now:O}\targs: {string.Join(" ", args)}\tcwd: {Environment.CurrentDirectory}{Environment.NewLine}");
    }
}
