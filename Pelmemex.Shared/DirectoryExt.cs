using System.IO;

namespace Pelmemex.Shared
{
    public static class DirectoryExt
    {
        /// <summary>
        /// Returns path when nothing exists there yet, otherwise the first of "path (1)", "path
        /// (2)", ... that does not exist.
        /// </summary>
        public static string NextAvailableDirectoryName(string path)
        {
            var candidate = path;
            for (var i = 1; Directory.Exists(candidate) || File.Exists(candidate); i++)
            {
                candidate = $"{path} ({i})";
            }

            return candidate;
        }
    }
}
