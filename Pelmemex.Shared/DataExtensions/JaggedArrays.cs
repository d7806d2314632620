using System;

namespace Pelmemex.Shared.DataExtensions
{
    public static class JaggedArrays
    {
        /// <summary>
        /// Creates a jagged array of type T with one length per level, e.g. float[][] of 2 rows by
        /// 3 values from CreateJaggedArray&lt;float[][]&gt;(2, 3).
        /// </summary>
        public static T CreateJaggedArray<T>(params int[] lengths)
        {
            return (T)CreateLevel(typeof(T).GetElementType(), 0, lengths);
        }

        private static object CreateLevel(Type elementType, int level, int[] lengths)
        {
            var array = Array.CreateInstance(elementType, lengths[level]);
            var innerType = elementType.GetElementType();
            if (innerType != null)
            {
                for (var i = 0; i < lengths[level]; i++)
                {
                    array.SetValue(CreateLevel(innerType, level + 1, lengths), i);
                }
            }

            return array;
        }
    }
}
