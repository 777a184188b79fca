using System;
using System.Reflection;
using HarmonyLib;

namespace CasualtiesTogether
{
    /// <summary>
    /// Looks up members of the game's classes that only some builds of the game have: each lookup gives null
    /// when the member is absent, so callers can fall back.
    /// </summary>
    public static class ReflectionHelp
    {
        public static MethodInfo PropertyGetter(Type type, string name) => AccessTools.DeclaredProperty(type, name)?.GetGetMethod(true) ?? AccessTools.Property(type, name)?.GetGetMethod(true);

        public static FieldInfo Field(Type type, string name) => AccessTools.Field(type, name);

        public static MethodInfo Method(Type type, string name) => AccessTools.Method(type, name);
    }
}
