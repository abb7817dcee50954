// Stand-in for CATIA V5's files: the plain text in which the stand-in saves, exports and opens documents.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Catia
{
    /// <summary>
    /// A document's file: the line <c>CATIA V5 stand-in model, type[, export format]</c>, then one line per record
    /// of the model, its fields separated by tabs (a tab or line break inside a field is written as a space).
    /// </summary>
    internal static class ModelFile
    {
        private const string Header = "CATIA V5 stand-in model";

        public static void Write(string path, CatiaDocument document, string format)
        {
            var lines = new List<string> { Join(new[] { Header, document.Type, format }.Where(f => f != null).ToArray()) };
            lines.AddRange(document.Records().Select(Join));
            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// The document a file holds. A native file stays linked to it; any other (an exported STEP file) becomes a
        /// new document named after it.
        /// </summary>
        public static CatiaDocument Read(CatiaApplication application, string path)
        {
            string[] lines = File.ReadAllLines(path);
            string[] header = lines.Length > 0 ? lines[0].Split('\t') : new string[0];
            if (header.Length < 2 || header[0] != Header || !CatiaDocuments.Types.TryGetValue(header[1], out var create))
            {
                throw new InvalidDataException($"CATIA cannot read '{path}': it is not a CATIA document.");
            }
            CatiaDocument document = create(application, Path.GetFileNameWithoutExtension(path));
            document.Load(lines.Skip(1).Where(l => l.Length > 0).Select(l => l.Split('\t')).ToList());
            if (string.Equals(Path.GetExtension(path), document.Extension, StringComparison.OrdinalIgnoreCase))
            {
                document.Opened(path);
            }
            return document;
        }

        /// <summary>Numbers as one field: separated by spaces, each written to read back exactly.</summary>
        public static string Numbers(IEnumerable<double> values)
        {
            return string.Join(" ", values.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
        }

        public static double[] ParseNumbers(string field)
        {
            return field.Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        }

        private static string Join(string[] fields)
        {
            return string.Join("\t", fields.Select(f => (f ?? string.Empty).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ')));
        }
    }
}
