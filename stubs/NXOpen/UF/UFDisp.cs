// Stand-in for Siemens NX's NXOpen.UF.UFDisp: the graphics window. CreateImage draws the displayed part's bodies
// (their face outlines, projected as its work view is oriented) into a real PNG file.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using NXOpen.Assemblies;

namespace NXOpen.UF
{
    public class UFDisp
    {
        private const int Width = 1024;
        private const int Height = 768;

        public enum ImageFormat
        {
            Png
        }

        public enum BackgroundColor
        {
            White
        }

        /// <summary>
        /// The number of the palette colour nearest (straight-line distance) the red, green and blue (0 to 1). The palette
        /// here is 216 colours: each of red, green and blue in fifths from 0 to 1, numbered from 1 (blue fastest).
        /// </summary>
        public void AskClosestColor(int colorModel, double[] clrValues, int colorName, out int clrNum)
        {
            // The colour model and colour name arguments are ignored and the three values are
            // always read as red, green and blue, whereas NX reads them in the model given.
            int Step(double value) => (int)Math.Round(Math.Max(0, Math.Min(1, value)) * 5);
            clrNum = 1 + Step(clrValues[0]) * 36 + Step(clrValues[1]) * 6 + Step(clrValues[2]);
        }

        /// <summary>
        /// The format and background arguments are ignored: the image is always a 1024 by 768 PNG
        /// on white, with faces filled as flat outlines in list order rather than a shaded picture
        /// of the graphics window.
        /// </summary>
        public void CreateImage(string filename, ImageFormat format, BackgroundColor backgroundColor)
        {
            Part part = Session.GetSession().Parts.Display ?? throw new InvalidOperationException("No part is displayed.");
            View view = part.Views.WorkView;
            var faces = new List<PointF[]>();
            foreach (Body body in Bodies(part))
            {
                faces.AddRange(body.Faces.Select(f => f.Points.Select(p => Project(p, view.Orientation)).ToArray()));
            }
            PointF[] all = faces.SelectMany(f => f).DefaultIfEmpty(new PointF()).ToArray();
            float minX = all.Min(p => p.X), maxX = all.Max(p => p.X), minY = all.Min(p => p.Y), maxY = all.Max(p => p.Y);
            float scale = view.Fitted ? 0.9f * Math.Min(Width / Math.Max(maxX - minX, 1e-6f), Height / Math.Max(maxY - minY, 1e-6f)) : 1f;
            float centreX = view.Fitted ? (minX + maxX) / 2 : 0, centreY = view.Fitted ? (minY + maxY) / 2 : 0;
            using (var bitmap = new Bitmap(Width, Height))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (var pen = new Pen(Color.DimGray))
            {
                graphics.Clear(Color.White);
                foreach (PointF[] face in faces.Where(f => f.Length > 1))
                {
                    PointF[] screen = face.Select(p => new PointF(Width / 2f + (p.X - centreX) * scale, Height / 2f - (p.Y - centreY) * scale)).ToArray();
                    graphics.FillPolygon(Brushes.LightSteelBlue, screen);
                    graphics.DrawPolygon(pen, screen);
                }
                bitmap.Save(filename, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        /// <summary>The part's own bodies and those of every component below it, placed in the part.</summary>
        private static IEnumerable<Body> Bodies(Part part)
        {
            var bodies = new List<Body>(part.Bodies.ToArray());
            var pending = new Stack<Component>(part.ComponentAssembly.RootComponent?.GetChildren() ?? new Component[0]);
            while (pending.Count > 0)
            {
                Component component = pending.Pop();
                if (component.Prototype is Part prototype)
                {
                    bodies.AddRange(prototype.Bodies.ToArray().Select(b => (Body)component.FindOccurrence(b)).Where(b => b != null));
                }
                foreach (Component child in component.GetChildren())
                {
                    pending.Push(child);
                }
            }
            return bodies;
        }

        private static PointF Project(Point3d p, View.Canned orientation)
        {
            switch (orientation)
            {
                case View.Canned.Top: return new PointF((float)p.X, (float)p.Y);
                case View.Canned.Front: return new PointF((float)p.X, (float)p.Z);
                case View.Canned.Right: return new PointF((float)p.Y, (float)p.Z);
                case View.Canned.Back: return new PointF((float)-p.X, (float)p.Z);
                case View.Canned.Bottom: return new PointF((float)p.X, (float)-p.Y);
                case View.Canned.Left: return new PointF((float)-p.Y, (float)p.Z);
                default: return new PointF((float)((p.X - p.Y) * 0.7071), (float)(p.Z * 0.8165 - (p.X + p.Y) * 0.4082));
            }
        }
    }
}
