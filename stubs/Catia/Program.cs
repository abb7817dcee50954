// Stand-in for CATIA's part in starting the add-in: `Catia <add-in dll>` creates the CATIA stand-in, creates the
// add-in's COM-visible object and hands it CATIA, as the boot macro does
// (Set brarevel = CreateObject(...): brarevel.SetCatiaApplication CATIA), then runs until standard input closes.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Catia
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Catia <add-in dll>");
                return 2;
            }

            var catia = new CatiaApplication();
            Assembly addin = Assembly.LoadFrom(Path.GetFullPath(args[0]));
            Type addinClass = addin.GetExportedTypes().FirstOrDefault(t =>
                t.GetCustomAttribute<ProgIdAttribute>() != null && t.GetCustomAttribute<ComVisibleAttribute>()?.Value == true);
            if (addinClass == null)
            {
                Console.Error.WriteLine("[CATIA] " + args[0] + " registers no COM class.");
                return 1;
            }

            // CreateObject(ProgID), then the late-bound call a CATScript makes.
            object brarevel = Activator.CreateInstance(addinClass);
            addinClass.InvokeMember("SetCatiaApplication", BindingFlags.InvokeMethod, null, brarevel, new object[] { catia });
            Console.WriteLine("[CATIA] " + addinClass.GetCustomAttribute<ProgIdAttribute>().Value + " started; close standard input to quit.");

            while (Console.In.ReadLine() != null)
            {
            }
            return 0;
        }
    }
}
