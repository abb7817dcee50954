// Stand-in for Siemens NX's NXOpen.UF.UFUi: NX's status line; what is shown there is printed.
using System;

namespace NXOpen.UF
{
    public class UFUi
    {
        public void SetPrompt(string message)
        {
            Console.WriteLine("[NX Status] " + message);
        }
    }
}
