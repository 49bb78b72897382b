/*
 * Holds one shared T per type, created lazily when Instance is first read, by calling T's
 * non-public parameterless constructor through reflection.
 */
using System;
using System.Reflection;

namespace SharedLib
{
    public class Singleton<T> where T : class
    {
        protected Singleton()
        {
        }

        public static T Instance
        {
            get
            {
                return SingletonCreator<T>.CreatorInstance;
            }
        }
        private sealed class SingletonCreator<S> where S : class
        {
            /// <summary>
            /// Runs once, in the type initializer; if T lacks such a constructor, GetConstructor
            /// yields null and reading Instance throws.
            /// </summary>
            static readonly S instance = ((S)typeof(S).GetConstructor(
                  BindingFlags.Instance |
                  BindingFlags.NonPublic,
                  null, new Type[0],
                  new ParameterModifier[0])
                  .Invoke(null));
            public static S CreatorInstance
            {
                get
                {
                    return instance;
                }
            }
        }
    }
}
