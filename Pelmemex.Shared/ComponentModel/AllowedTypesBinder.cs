using System;
using System.Linq;
using System.Runtime.Serialization;

namespace Pelmemex.Shared.ComponentModel
{
    /// <summary>
    /// Lets a binary formatter read only the given types, as the names in the stream resolve, and
    /// refuses any other type in the stream.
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
            var type = Type.GetType(typeName + ", " + assemblyName);
            if (!this.allowedTypes.Contains(type))
                throw new SerializationException("The file holds an unexpected type " + typeName);
            return type;
        }
    }
}
