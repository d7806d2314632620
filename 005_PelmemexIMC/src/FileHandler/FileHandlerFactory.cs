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
        /// Picks the first strategy whose "Type" metadata contains the file's extension; returns
        /// null for a null or empty name and throws when no strategy matches.
        /// </summary>
        public IFileHandlerStrategy GetFileHandler(string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                return null;
            }

            // The match is a substring test on the metadata, and Path.GetExtension keeps the
            // leading dot, so "file.mcd" looks for ".mcd". A name without an extension gives an
            // empty string, which every metadata value contains.
            var t = fileHandlingStrategies.Where(x => x.Metadata.Type.Contains(Path.GetExtension(filename))).Select(x => x.Value).FirstOrDefault();

            if(t == null)
            {
                throw new Exception(string.Format("File {0} format is not supported", filename));
            }

            return t;
        }
    }
}
