// Stand-in for CATIA V5's Clash (SPATypeLib.Clash): an interference analysis between the components of an assembly.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// Compares every two components of the assembly's root by the boxes of their solids, placed where the
    /// components sit: boxes that overlap clash (the value is the overlap, negative, in mm), boxes that touch are in
    /// contact.
    /// </summary>
    public class CatiaClash : CatiaObject, SPATypeLib.Clash
    {
        private const double Tolerance = 1e-6;

        private readonly CatiaConflicts _conflicts;

        public CatiaClash()
        {
            _conflicts = new CatiaConflicts(this);
        }

        public SPATypeLib.Conflicts Conflicts => _conflicts;

        public void Compute()
        {
            _conflicts.Items.Clear();
            var root = (Document as CatiaProductDocument)?.Root ?? throw new InvalidOperationException("CATIA computes clashes in a product.");
            var boxes = root.Children.Items.Select(c => new { Component = c, Box = Box(c) }).Where(b => b.Box != null).ToList();
            for (int i = 0; i < boxes.Count; i++)
            {
                for (int j = i + 1; j < boxes.Count; j++)
                {
                    double overlap = Enumerable.Range(0, 3).Min(k => Math.Min(boxes[i].Box[1][k], boxes[j].Box[1][k]) - Math.Max(boxes[i].Box[0][k], boxes[j].Box[0][k]));
                    if (overlap >= -Tolerance)
                    {
                        var type = overlap > Tolerance ? SPATypeLib.CatConflictType.catConflictTypeClash : SPATypeLib.CatConflictType.catConflictTypeContact;
                        _conflicts.Add(new CatiaConflict(boxes[i].Component, boxes[j].Component, type, -Math.Max(overlap, 0)), "Conflict");
                    }
                }
            }
        }

        /// <summary>The box of the points of a component's part's main body, placed by its position; null for none.</summary>
        private static double[][] Box(CatiaProduct component)
        {
            var part = component.ReferenceProduct.Parent as CatiaPartDocument;
            double[] p = component.Place.Components;
            List<double[]> points = part?.Model.BodySet.Items[0].Points
                .Select(c => Enumerable.Range(0, 3).Select(i => p[i] * c[0] + p[3 + i] * c[1] + p[6 + i] * c[2] + p[9 + i]).ToArray()).ToList();
            return points == null || points.Count == 0 ? null
                : new[] { Enumerable.Range(0, 3).Select(k => points.Min(q => q[k])).ToArray(), Enumerable.Range(0, 3).Select(k => points.Max(q => q[k])).ToArray() };
        }
    }
}
