using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using Pelmemex.IMC.Contracts.Interfaces;

namespace Pelmemex.IMC.FileHandler
{
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class FileHandlerFactory
    {
        [ImportMany]
        private IEnumerable<Lazy<IFileHandlerStrategy, ITypedMetadata>> fileHandlingStrategies;

        /// <summary>
        /// Picks the first strategy whose "Type" metadata is the file's extension, in any case;
        /// returns null for a null or empty name and throws when no strategy matches.
        /// </summary>
        public IFileHandlerStrategy GetFileHandler(string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                return null;
            }

            // Path.GetExtension keeps the leading dot, so "file.MCD" matches ".mcd". A name without
            // an extension gives an empty string, which matches no strategy.
            var t = fileHandlingStrategies.Where(x => string.Equals(x.Metadata.Type, Path.GetExtension(filename), StringComparison.OrdinalIgnoreCase)).Select(x => x.Value).FirstOrDefault();

            if(t == null)
            {
                throw new Exception(string.Format("File {0} format is not supported", filename));
            }

            return t;
        }
    }
}
