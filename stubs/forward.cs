// Stand-in for node.exe and npm.cmd of the Node.js Windows zip (built with mcs, copied under both
// names): replaces itself (execvp) with the real program of PATH named like this file, "node" or
// "npm", with the same arguments, so the pid, output and exit code are the real program's.
using System;
using System.IO;
using System.Runtime.InteropServices;

static class Forward
{
    [DllImport("libc", SetLastError = true)]
    static extern int execvp(string file, string[] argv);

    static int Main(string[] args)
    {
        var name = Path.GetFileNameWithoutExtension(typeof(Forward).Assembly.Location);
        var argv = new string[args.Length + 2];
        argv[0] = name;
        Array.Copy(args, 0, argv, 1, args.Length);
        execvp(name, argv);
        Console.Error.WriteLine(name + ": exec failed, errno " + Marshal.GetLastWin32Error());
        return 127;
    }
}
