// Stand-in for the warranty checker program (and HPWSD.exe): each start appends one line holding its
// arguments to HPWarrantyChecker.log in the temp folder, in one write to a file opened with O_APPEND,
// so that starts which overlap keep each other's lines. It writes nothing to stdout, stderr or the
// registry.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace HPWarrantyChecker
{
    static class Program
    {
        const int O_WRONLY = 0x1, O_CREAT = 0x40, O_APPEND = 0x400, Mode0644 = 420;

        [DllImport("libc")] static extern int open(string path, int flags, int mode);
        [DllImport("libc")] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] static extern int close(int fd);

        static void Main(string[] args)
        {
            byte[] line = Encoding.UTF8.GetBytes(string.Join(" ", args) + Environment.NewLine);
            int fd = open(Path.Combine(Path.GetTempPath(), "HPWarrantyChecker.log"), O_WRONLY | O_CREAT | O_APPEND, Mode0644);
            write(fd, line, (IntPtr)line.Length);
            close(fd);
        }
    }
}
