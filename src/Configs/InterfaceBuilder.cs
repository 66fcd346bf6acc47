/*
 * Emits, at run time, an interface type whose read-write properties come from a map of property
 * name to type name. This lets ConfigStore request a settings proxy for a key that has no compiled
 * interface. Each call defines a new run-only dynamic assembly holding one type, which is why
 * ConfigStore caches the result per key.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace Lleap.Common.Configs
{
    static class InterfaceBuilder
    {
        public static Type CreateDynamicInterface(Dictionary<string, string> memberMap)
        {
            TypeBuilder tb = GetTypeBuilder();
            foreach (var kv in memberMap)
            {
                // The value must be a type name that Type.GetType can resolve, such as
                // typeof(string).FullName.
                CreateProperty(tb, kv.Key, Type.GetType(kv.Value));
            }
            return tb.CreateType();
        }

        private static TypeBuilder GetTypeBuilder()
        {
            var typeSignature = "MyDynamicType";
            var an = new AssemblyName(typeSignature);
            // The fixed type name does not clash across calls because each type lives in its own
            // assembly.
            AssemblyBuilder assemblyBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(an, AssemblyBuilderAccess.Run);
            ModuleBuilder moduleBuilder = assemblyBuilder.DefineDynamicModule("MainModule");
            TypeBuilder tb = moduleBuilder.DefineType(typeSignature
                                , TypeAttributes.Public |
                                TypeAttributes.Interface |
                                TypeAttributes.Abstract |
                                TypeAttributes.AutoClass |
                                TypeAttributes.BeforeFieldInit);
            return tb;
        }

        private static void CreateProperty(TypeBuilder tb, string propertyName, Type propertyType)
        {
            PropertyBuilder propertyBuilder = tb.DefineProperty(propertyName, PropertyAttributes.HasDefault, propertyType, null);

            // Accessors use the get_ and set_ naming that ConfigProxy matches by prefix to tell a
            // read from a write; they are abstract because an interface has no bodies.
            MethodBuilder getterBuilder = tb.DefineMethod("get_"+ propertyName
                , MethodAttributes.Public |
                MethodAttributes.SpecialName |
                MethodAttributes.HideBySig |
                MethodAttributes.Virtual |
                MethodAttributes.Abstract,
                propertyType, Type.EmptyTypes);

            MethodBuilder setterBuilder = tb.DefineMethod("set_"+ propertyName, MethodAttributes.Public |
                MethodAttributes.SpecialName |
                MethodAttributes.HideBySig |
                MethodAttributes.Virtual |
                MethodAttributes.Abstract,
                null, new Type[] { propertyType });

            propertyBuilder.SetGetMethod(getterBuilder);
            propertyBuilder.SetSetMethod(setterBuilder);
        }
    }
}
