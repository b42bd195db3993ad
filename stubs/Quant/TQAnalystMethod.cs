// Stand-in for the chemometric engine's TQ method: replacement written for this project.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuantInterfaces;

namespace Quant
{
    /// <summary>
    /// A TQ quantification method: its parameters as name/value pairs, written to a method (.qnt) file as text.
    /// </summary>
    public class TQAnalystMethod : IQuantMethod
    {
        public Dictionary<string, string> QuantParameters { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Writes one "name=value" line per parameter to the path (its folder is created) and adds the path to the
        /// list of files written.
        /// </summary>
        public void WriteTQMethod(Dictionary<string, string> parameters, string path, ref List<string> archiveFiles)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, parameters.Select(p => p.Key + "=" + p.Value));
            archiveFiles.Add(path);
        }
    }
}
