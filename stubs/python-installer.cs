// Stand-in for the Python Windows installer (python-X.Y.Z-amd64.exe), built with mcs: for
// "/quiet ... TargetDir=DIR ..." it makes a venv in DIR from the python3 of PATH
// (python3 -m venv --copies) and writes DIR/python.exe, a script that runs a copy of the venv's
// python named bin/python.exe, so that Mono names the process "python" as Windows does (for a
// process it started, only when the program that runs has the started file's name).
using System;
using System.Diagnostics;
using System.IO;

static class PythonInstaller
{
    static int Main(string[] args)
    {
        string target = null;
        foreach (var arg in args)
        {
            if (arg.StartsWith("TargetDir=", StringComparison.OrdinalIgnoreCase))
            {
                target = arg.Substring("TargetDir=".Length).Trim('"');
            }
        }
        if (string.IsNullOrEmpty(target))
        {
            Console.Error.WriteLine("TargetDir= is required");
            return 1639;
        }
        var code = Run("python3", "-m venv --copies \"" + target + "\"");
        if (code != 0)
        {
            return code;
        }
        var python = Path.Combine(target, "bin", "python.exe");
        File.Copy(Path.Combine(target, "bin", "python"), python);
        var launcher = Path.Combine(target, "python.exe");
        File.WriteAllText(launcher, "#!/bin/sh\nexec \"" + python + "\" \"$@\"\n");
        return Run("chmod", "+x \"" + launcher + "\"");
    }

    static int Run(string file, string arguments)
    {
        Console.WriteLine("> " + file + " " + arguments);
        using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
