using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Ralmetec.Revit.Import
{
    /// <summary>Runs the bundled converter: a model in, model.obj and report.json out in the work folder.</summary>
    internal static class ConverterRunner
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(30);

        /// <param name="up">y or z when the source's up axis is known; null lets the converter decide.</param>
        public static ConvertedModel Run(string exe, string input, string workDir, string searchRoot, string up,
            CancellationToken cancel)
        {
            var arguments = new List<string> { input, workDir };
            if (!string.IsNullOrEmpty(searchRoot)) arguments.AddRange(new[] { "--search-root", searchRoot });
            arguments.AddRange(new[] { "--up", up ?? "auto" });

            var (code, output, error) = Busy.RunProcess(exe, Timeout, cancel, arguments.ToArray());
            Log.Info($"converter on '{input}': exit {code} {Log.Private(output.Trim(), 300)}");
            if (code != 0)
            {
                // The converter writes the message meant for the user, and only that, to stderr.
                string message = error.Trim();
                throw new ImportFailure(message.Length > 0 ? message : $"The converter stopped with code {code}.");
            }
            return ConvertedModel.Load(Path.Combine(workDir, "report.json"));
        }
    }
}
