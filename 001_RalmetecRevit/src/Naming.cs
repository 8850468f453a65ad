using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Ralmetec.Revit
{
    /// <summary>Names the add-in gives models, files, folders and layer parameters.</summary>
    internal static class Naming
    {
        static readonly char[] notInFileNames = { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };
        // Revit refuses these in a parameter's name.
        static readonly char[] notInParameters = { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' };
        static readonly Regex reserved = new Regex(@"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(\..*)?$", RegexOptions.IgnoreCase);

        /// <summary>Lower-case letters and digits joined by single hyphens, for folder names.</summary>
        public static string Slug(string name)
        {
            var slug = new StringBuilder();
            foreach (char c in (name ?? "").ToLowerInvariant())
                if (char.IsLetterOrDigit(c) && c < 128) slug.Append(c);
                else if (slug.Length > 0 && slug[slug.Length - 1] != '-') slug.Append('-');
            var text = slug.ToString().Trim('-');
            return text.Length > 0 ? text : "model";
        }

        /// <summary>A name without the characters a file name cannot hold, its spaces single and
        /// trimmed, and no trailing dot.</summary>
        public static string Clean(string name) => Without(name, notInFileNames).TrimEnd('.', ' ');

        // The name without control characters and those given, its spaces single and trimmed.
        static string Without(string name, char[] banned) =>
            Regex.Replace(new string((name ?? "").Where(c => !char.IsControl(c) && Array.IndexOf(banned, c) < 0).ToArray()), @"\s+", " ").Trim();

        /// <summary>Whether Windows takes the name as a file's: not empty, no reserved device name,
        /// no forbidden character, no trailing dot or space.</summary>
        public static bool IsFileName(string name) =>
            !string.IsNullOrEmpty(name) && name.Trim().Length > 0
            && !reserved.IsMatch(name.TrimEnd(' ', '.'))
            && !name.Any(c => char.IsControl(c) || Array.IndexOf(notInFileNames, c) >= 0)
            && !name.EndsWith(".") && !name.EndsWith(" ");

        /// <summary>One parameter name per layer, in order: usable in Revit and unique, ignoring case.</summary>
        public static List<string> LayerNames(List<string> layers)
        {
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var names = new List<string>();
            foreach (var layer in layers)
            {
                var clean = Without(layer, notInParameters);
                if (clean.Length == 0) clean = "Layer";
                var name = clean;
                for (int n = 2; !taken.Add(name); n++) name = clean + " " + n;
                names.Add(name);
            }
            return names;
        }
    }
}
