// Stand-in for NX's part in starting code: `NxHost <dll> [args]` loads the DLL as NX does; while an add-in runs,
// `select <name>` lines on standard input select objects in NX as a user clicking them.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace NxHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: NxHost <dll> [args]");
                return 2;
            }

            Assembly library = Assembly.LoadFrom(Path.GetFullPath(args[0]));
            string[] rest = args.Skip(1).ToArray();

            MethodInfo startup = Find(library, "Startup");
            if (startup == null)
            {
                // A ribbon button's DLL: NX calls Main once. NxHost then exits at once: a plain return would wait
                // for Mono's idle thread-pool workers, up to a minute.
                Environment.Exit(Convert.ToInt32(Call(Find(library, "Main"), rest)));
            }

            var loop = new NxMainThreadLoop();
            SynchronizationContext.SetSynchronizationContext(loop);
            loop.Post(_ => Call(startup, rest), null);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                loop.Complete();
            };
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    // `select <name>`: the user clicks that object in NX (`select` alone clears the selection).
                    if (line.Trim().Split(' ')[0].Equals("select", StringComparison.OrdinalIgnoreCase))
                    {
                        string name = line.Trim().Substring(6).Trim();
                        loop.Post(_ => Console.WriteLine("[NX] " + NXOpen.UI.GetUI().SelectionManager.Select(name)), null);
                    }
                }
                loop.Complete();
            }) { IsBackground = true }.Start();

            loop.Run();
            MethodInfo unload = Find(library, "UnloadLibrary");
            if (unload != null)
            {
                Call(unload, new string[0]);
            }
            Environment.Exit(0);
            return 0;
        }

        private static MethodInfo Find(Assembly library, string name)
        {
            return library.GetExportedTypes()
                .Select(t => t.GetMethod(name, BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(m => m != null);
        }

        private static object Call(MethodInfo method, string[] args)
        {
            object[] parameters = method.GetParameters().Length == 0
                ? new object[0]
                : new object[] { method.GetParameters()[0].ParameterType == typeof(string) ? string.Join(" ", args) : (object)args };
            return method.Invoke(null, parameters);
        }
    }
}
