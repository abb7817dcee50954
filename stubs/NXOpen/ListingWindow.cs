// Stand-in for Siemens NX's NXOpen.ListingWindow (NX's information window): lines are printed.
using System;

namespace NXOpen
{
    public class ListingWindow
    {
        public void WriteFullline(string line)
        {
            Console.WriteLine("[NX Listing] " + line);
        }
    }
}
