// Stand-in for Siemens NX's NXOpen.LogFile (NX's syslog): lines are printed.
using System;

namespace NXOpen
{
    public class LogFile
    {
        public void WriteLine(string line)
        {
            Console.WriteLine("[NX syslog] " + line);
        }
    }
}
