using System;
using System.Linq;
using System.Runtime.Serialization;

namespace CytofShared.Formatters
{
    /// <summary>
    /// Lets a binary formatter read only the given types, matched by full name whatever assembly
    /// version wrote them, and refuses any other type in the stream.
    /// </summary>
    public class AllowedTypesBinder : SerializationBinder
    {
        private readonly Type[] allowedTypes;

        public AllowedTypesBinder(params Type[] allowedTypes)
        {
            this.allowedTypes = allowedTypes;
        }

        public override Type BindToType(string assemblyName, string typeName)
        {
            var type = this.allowedTypes.FirstOrDefault(x => x.FullName == typeName);
            if (type == null)
                throw new SerializationException("The file holds an unexpected type " + typeName);
            return type;
        }
    }
}
