// Stand-in for Jotunn.Extensions: src imports the namespace without calling into it; this is Jotunn's most used extension.
using UnityEngine;

namespace Jotunn.Extensions
{
    public static class GameObjectExtensions
    {
        public static T GetOrAddComponent<T>(this GameObject gameObject) where T : Component
        {
            T component = gameObject.GetComponent<T>();
            return component ? component : gameObject.AddComponent<T>();
        }
    }
}
