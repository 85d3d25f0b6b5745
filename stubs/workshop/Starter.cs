// Stand-in starter: the payload's SelteBex-Workshop.exe, the member client that the setup installs
// (not part of this source). Mono extracts the payload without exec bits, so a native file could not
// start; this managed one can. It marks the native stand-in beside it (SelteBex-Workshop, built from
// workshop.c) executable and replaces itself with it, keeping its process id, so a second install
// finds the member client running from the install folder.
using System;
using System.IO;
using System.Runtime.InteropServices;

static class Starter
{
    [DllImport("libc")] static extern int chmod(string path, int mode);
    [DllImport("libc")] static extern int execv(string path, string[] argv);

    static int Main()
    {
        string native = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SelteBex-Workshop");
        chmod(native, 493); // 0755
        execv(native, new[] { native, null });
        Console.Error.WriteLine("cannot start " + native);
        return 1;
    }
}
