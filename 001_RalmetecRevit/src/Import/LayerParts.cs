/*
 * Splits a joined OBJ into one OBJ file per layer, so each layer can be imported as its own part.
 * Split first writes a part-NN.mtl for every layer, holding only that layer's material block, and
 * opens a Writer on the matching part-NN.obj. It then reads the joined OBJ once, collecting
 * vertex, texture and normal lines in order, and sends each face to the writer of the material
 * last named by usemtl. Each Writer renumbers the references it meets into its own tables and
 * copies the referenced vertex lines into its file on first use, so each part stands alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Ralmetec.Revit.Import
{
    /// <summary>
    /// Splits one joined OBJ into one OBJ per layer, each with its own material
    /// block and its own renumbered vertex tables. Faces are routed to the part
    /// of the material they are drawn with. When this returns null the model is
    /// imported whole.
    /// </summary>
    internal static class LayerParts
    {
        /// <summary>More layers than this and the model is imported as one
        /// mesh.</summary>
        private const int Most = 12;
        private static readonly bool Proven;

        private sealed class Writer : IDisposable
        {
            private readonly StreamWriter file;
            /// <summary>
            /// Old-to-new index maps for positions, texture coordinates and normals, chosen by the
            /// kind argument 0, 1 and 2 of Number.
            /// </summary>
            private readonly Dictionary<int, int>[] numbers = new[] { new Dictionary<int, int>(), new Dictionary<int, int>(), new Dictionary<int, int>() };

            public Writer(string path, string material)
            {
                file = new StreamWriter(path, false, new UTF8Encoding(false), 1 << 20) { NewLine = "\n" };
                // The mtllib name matches the part's sibling .mtl, which Split writes before
                // opening this writer.
                file.WriteLine("mtllib " + Path.GetFileName(Path.ChangeExtension(path, ".mtl")));
                file.WriteLine("usemtl " + material);
            }

            /// <summary>A part has its own tables; each face's references are
            /// renumbered into them.</summary>
            public void Face(string line, List<string> positions, List<string> uvs, List<string> normals)
            {
                var corners = line.Substring(2).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var output = new StringBuilder("f");
                foreach (var corner in corners)
                {
                    var reference = corner.Split('/');
                    output.Append(' ').Append(Number(0, reference[0], positions));
                    if (reference.Length > 1)
                        output.Append('/').Append(reference[1].Length == 0 ? "" : Number(1, reference[1], uvs).ToString(CultureInfo.InvariantCulture));
                    if (reference.Length > 2) output.Append('/').Append(Number(2, reference[2], normals));
                }
                file.WriteLine(output.ToString());
            }

            private int Number(int kind, string old, List<string> lines)
            {
                // OBJ indices count from 1. The first time an index is seen, it gets the next free
                // number in this part, and its original line is written just before the face that
                // uses it; later uses reuse that number. For example, a part's first face f 5/2/7
                // 9/2/7 writes positions 5 and 9, coordinate 2 and normal 7, and becomes f 1/1/1
                // 2/1/1.
                var number = int.Parse(old, CultureInfo.InvariantCulture);
                if (numbers[kind].TryGetValue(number, out var renumbered)) return renumbered;
                file.WriteLine(lines[number - 1]);
                return numbers[kind][number] = numbers[kind].Count + 1;
            }

            public void Dispose() { file.Dispose(); }
        }

        public sealed class Part
        {
            public string Layer;
            public string Show;
            public string Obj;
        }

        /// <summary>
        /// A "Show" name for each part, made of the layer's letters, digits and
        /// spaces, and numbered from 2 where it is already taken.
        /// </summary>
        private static string ShowName(string layer, HashSet<string> taken)
        {
            // Each run of anything but letters, digits and spaces becomes one space, so
            // Glass/Front reads Glass Front. A second layer with that name gets Show Glass Front
            // 2, and names are compared without regard to case.
            var readable = Regex.Replace(layer, @"[^\p{L}\p{N} ]+", " ").Trim();
            var name = "Show " + (readable.Length > 0 ? readable : "Layer");
            var show = name;
            for (var number = 2; !taken.Add(show); number++) show = name + " " + number;
            return show;
        }

        /// <returns>the parts in layer order, or null - the model is then imported
        /// as one</returns>
        public static List<Part> Split(string obj, List<ConvertedLayer> layers, List<string> names)
        {
            // One layer needs no split, and more than Most layers are kept as one mesh.
            if (!Proven || layers.Count < 2 || layers.Count > Most) return null;

            var directory = Path.GetDirectoryName(obj);
            var material = File.ReadAllLines(Path.ChangeExtension(obj, ".mtl"));
            var parts = new List<Part>();
            var writers = new Dictionary<string, Writer>();
            var shows = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                for (var i = 0; i < layers.Count; i++)
                {
                    var path = Path.Combine(directory, string.Format("part-{0:00}.obj", i + 1));
                    File.WriteAllLines(Path.ChangeExtension(path, ".mtl"), Block(material, layers[i].ObjName));
                    writers[layers[i].ObjName] = new Writer(path, layers[i].ObjName);
                    parts.Add(new Part { Layer = names[i], Show = ShowName(names[i], shows), Obj = path });
                }

                var positions = new List<string>();
                var uvs = new List<string>();
                var normals = new List<string>();
                Writer current = null;
                // The vertex tables fill as lines arrive, so a face sees only the vertices read
                // before it, which is what OBJ indices refer to.
                foreach (var line in File.ReadLines(obj))
                {
                    if (line.StartsWith("v "))
                        positions.Add(line);
                    else if (line.StartsWith("vt "))
                        uvs.Add(line);
                    else if (line.StartsWith("vn "))
                        normals.Add(line);
                    else if (line.StartsWith("usemtl "))
                        writers.TryGetValue(line.Substring(7).Trim(), out current);
                    else if (line.StartsWith("f ") && current != null)
                        current.Face(line, positions, uvs, normals);
                }
            }
            finally { foreach (var w in writers.Values) w.Dispose(); }

            return parts;
        }

        private static IEnumerable<string> Block(string[] material, string name)
        {
            var inside = false;
            foreach (var line in material)
            {
                // Each newmtl line decides whether the lines up to the next newmtl belong to the
                // named block; lines before the first newmtl never do.
                if (line.StartsWith("newmtl ")) inside = line.Substring(7).Trim() == name;
                if (inside) yield return line;
            }
        }
    }
}
