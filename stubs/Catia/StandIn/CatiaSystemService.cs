// Stand-in for CATIA V5's SystemService (INFITF.SystemService): running CATScript macros.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;

namespace Catia
{
    /// <summary>
    /// Runs macros from a folder. The stand-in has no script engine: it takes the viewer captures a macro asks
    /// for (<c>CaptureToFile</c>) and records every run on standard output.
    /// </summary>
    public class CatiaSystemService : CatiaObject, INFITF.SystemService
    {
        /// <summary>Size of the stand-in's 3D viewer, in pixels; captures are taken at it.</summary>
        private const int ViewerWidth = 1280;
        private const int ViewerHeight = 1024;

        private static readonly Regex Capture = new Regex("CaptureToFile\\s+\\d+\\s*,\\s*\"(?<path>(?:[^\"]|\"\")*)\"");

        public CatiaSystemService(CatiaApplication application)
        {
            Parent = application;
            Name = "SystemService";
        }

        public object ExecuteScript(ref string libraryName, INFITF.CatScriptLibraryType libraryType, ref string programName, ref string functionName, object[] parameters)
        {
            if (libraryType != INFITF.CatScriptLibraryType.catScriptLibraryTypeDirectory)
            {
                throw new NotSupportedException("The CATIA stand-in runs macros from folders only.");
            }
            string path = Path.Combine(libraryName, programName);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException($"CATIA finds no macro '{programName}' in '{libraryName}'.", path);
            }
            string code = File.ReadAllText(path);
            if (!Regex.IsMatch(code, @"^\s*(Sub|Function)\s+" + Regex.Escape(functionName) + @"\b", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                throw new ArgumentException($"Macro '{programName}' has no entry point '{functionName}'.");
            }
            foreach (Match capture in Capture.Matches(code))
            {
                using (var image = new Bitmap(ViewerWidth, ViewerHeight))
                {
                    using (Graphics viewer = Graphics.FromImage(image))
                    {
                        viewer.Clear(System.Drawing.Color.LightSteelBlue);
                    }
                    image.Save(capture.Groups["path"].Value.Replace("\"\"", "\""), ImageFormat.Bmp);
                }
            }
            Console.WriteLine($"[CATIA] ran macro {path} ({functionName})");
            return null;
        }
    }
}
