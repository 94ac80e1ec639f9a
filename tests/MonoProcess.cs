using System;
using System.Diagnostics;
using System.IO;

static class MonoProcess
{
    /// <summary>
    /// Runs one of the programs under mono as a user would, and returns its exit code.
    /// </summary>
    public static int Run(string exe, out string output, params string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" \"" + string.Join("\" \"", args) + "\"");
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (Process process = Process.Start(start))
        {
            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
