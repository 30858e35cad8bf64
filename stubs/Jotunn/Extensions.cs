// Stand-in for the modding library's extension methods: engine-null-aware access to objects.
using UnityEngine;

namespace Jotunn.Extensions
{
    internal static class ObjectExtension
    {
        /// <summary>Null for a destroyed engine object too, so "?." stops on it.</summary>
        internal static T OrNull<T>(this T obj) where T : Object => obj ? obj : null;
    }
}
