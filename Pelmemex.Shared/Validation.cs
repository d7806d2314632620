using System.ComponentModel.Composition;
using System.IO;
using System.Linq;

namespace Pelmemex.Shared
{
    [Export]
    public class Validation
    {
        /// <summary>
        /// Drops the characters that a file name cannot hold on this system.
        /// </summary>
        public string ValidateFileName(string filename)
        {
            var invalid = Path.GetInvalidFileNameChars();
            return new string(filename.Where(c => !invalid.Contains(c)).ToArray());
        }
    }
}
