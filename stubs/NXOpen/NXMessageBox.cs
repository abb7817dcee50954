// Stand-in for Siemens NX's NXOpen.NXMessageBox: a message box is printed on the host's output.
using System;

namespace NXOpen
{
    public class NXMessageBox
    {
        public enum DialogType
        {
            Error,
            Warning,
            Information,
            Question
        }

        public int Show(string title, DialogType style, string message)
        {
            Console.WriteLine("[NX {0}] {1}: {2}", style, title, message);
            return 1;
        }
    }
}
