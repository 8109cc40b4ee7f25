// Stand-in for the warranty checker program (and HPWSD.exe): each start appends one line holding its
// arguments to HPWarrantyChecker.log in the temp folder. It writes nothing to stdout, stderr or the
// registry.
using System;
using System.IO;

namespace HPWarrantyChecker
{
    static class Program
    {
        static void Main(string[] args)
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "HPWarrantyChecker.log"), string.Join(" ", args) + Environment.NewLine);
        }
    }
}
