using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

using Universal.Common.Reflection.Extensions;

namespace Universal.Common.Reflection.Emit.Extensions
{
    public static class TypeExtensions
    {
        private static ConcurrentDictionary<Type, Type> mInterfaceTypeProxyValueTypeMap = new ConcurrentDictionary<Type, Type>();

        /// <summary>
        /// Returns a sealed value type implementing the interface. The type is built once per
        /// interface and the cached instance is returned after that.
        /// </summary>
        public static Type CreateProxyValueType(this Type interfaceType)
        {
            if (!interfaceType.IsInterface)
            {
                throw new ArgumentException("Provided argument must be an interface type.");
            }

            // Concurrent first calls for the same interface may each build a type, but only the
            // first one cached is returned.
            if (mInterfaceTypeProxyValueTypeMap.ContainsKey(interfaceType))
            {
                return mInterfaceTypeProxyValueTypeMap[interfaceType];
            }

            // Each new interface gets its own dynamic assembly, named after the executing one, and
            // it can run but not be saved.
            AssemblyBuilder assemblyBuilder = AssemblyBuilder.DefineDynamicAssembly(Assembly.GetExecutingAssembly().GetName(),
                AssemblyBuilderAccess.Run);
            
            ModuleBuilder moduleBuilder = assemblyBuilder.DefineDynamicModule("DynamicModule");

            // The generated type reuses the interface's full name, so callers must go by the
            // returned Type, not by its name.
            TypeBuilder builder = moduleBuilder.DefineType(interfaceType.FullName,
                TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.SequentialLayout |
                    TypeAttributes.Serializable,
                typeof(ValueType));
            
            builder.AddInterfaceImplementation(interfaceType);

            // This parameterless constructor leaves every field at its default, so the hash then
            // counts only value-type fields.
            builder.DefineDefaultConstructor(MethodAttributes.Public | 
                MethodAttributes.SpecialName);

            ConstructorBuilder constructorBuilder = builder.DefineConstructor(MethodAttributes.Public | 
                    MethodAttributes.SpecialName,
                CallingConventions.Standard,
                new[] { interfaceType });
            ILGenerator constructorIlGen = constructorBuilder.GetILGenerator();

            MethodInfo getHashCodeMethod = typeof(ValueType).GetMethod("GetHashCode", BindingFlags.Instance | BindingFlags.Public);
            // This replaces ValueType.GetHashCode, which would otherwise hash through reflection
            // over the fields.
            MethodBuilder getHashCodeMethodBuilder = builder.DefineMethod(getHashCodeMethod.Name, MethodAttributes.Public 
                | MethodAttributes.Virtual, CallingConventions.HasThis, typeof(int), Type.EmptyTypes);
            ILGenerator getHashCodeIlGen = getHashCodeMethodBuilder.GetILGenerator();
            getHashCodeIlGen.Emit(OpCodes.Ldc_I4_0);

            List<MethodInfo> overriddenMethodInfos = new List<MethodInfo>();

            // One private backing field is created per public property, including properties
            // inherited from base interfaces.
            foreach (PropertyInfo propertyInfo in interfaceType.GetPublicProperties())
            {
                FieldBuilder fieldBuilder = builder.DefineField($"<{propertyInfo.Name}>k__BackingField", propertyInfo.PropertyType,
                    FieldAttributes.Private | FieldAttributes.SpecialName);

                // The Emit statements up until the Stfld statement call the property on the given interface instance at the given argument
                // position (1) and set the underlying field equal to the return value.
                // A write-only property has nothing to read, so its field keeps its default.
                if (propertyInfo.CanRead)
                {
                    constructorIlGen.Emit(OpCodes.Ldarg_0);
                    // Argument 1 is the interface instance passed to the public constructor; each
                    // property is read once here and the result is stored.
                    constructorIlGen.Emit(OpCodes.Ldarg_1);
                    if ((propertyInfo.GetGetMethod().CallingConvention & CallingConventions.VarArgs) == CallingConventions.VarArgs)
                    {
                        // Get vararg method
                        constructorIlGen.EmitCall(OpCodes.Callvirt, propertyInfo.GetGetMethod(), Type.EmptyTypes);
                    }
                    else
                    {
                        // Get method
                        constructorIlGen.EmitCall(OpCodes.Callvirt, propertyInfo.GetGetMethod(), null);
                    }
                    constructorIlGen.Emit(OpCodes.Stfld, fieldBuilder);
                }

                // The Emit statements up until Add are used to apply the underlying property to the working total of the
                // hash code function. The statements call get_hashcode if the underlying property type is a value type otherwise call
                // get_hashcode regularly. The statements also check that the field is not null before calling get_hashcode as calling
                // get_hashcode on a null instance causes an exception.
                Label defaultLabel = getHashCodeIlGen.DefineLabel();
                Label exitLabel = getHashCodeIlGen.DefineLabel();
                getHashCodeIlGen.Emit(OpCodes.Ldarg_0);
                if (fieldBuilder.FieldType.IsValueType)
                {
                    getHashCodeIlGen.Emit(OpCodes.Ldflda, fieldBuilder);
                }
                else
                {
                    getHashCodeIlGen.Emit(OpCodes.Ldfld, fieldBuilder);
                }

                // A reference field is compared with null; a value-type field's address is always
                // above null, so its hash is always taken.
                getHashCodeIlGen.Emit(OpCodes.Ldnull);
                getHashCodeIlGen.Emit(OpCodes.Cgt_Un);
                // A null reference field adds 0 to the running total instead of calling
                // GetHashCode on null, which would throw.
                getHashCodeIlGen.Emit(OpCodes.Brfalse, defaultLabel);

                getHashCodeIlGen.Emit(OpCodes.Ldarg_0);
                if (fieldBuilder.FieldType.IsValueType)
                {
                    getHashCodeIlGen.Emit(OpCodes.Ldflda, fieldBuilder);
                    // A value-type field is called through its address with a constrained callvirt,
                    // so a struct's own GetHashCode runs unboxed, and an enum or a struct without
                    // one is boxed for the inherited method.
                    getHashCodeIlGen.Emit(OpCodes.Constrained, fieldBuilder.FieldType);
                    getHashCodeIlGen.EmitCall(OpCodes.Callvirt, fieldBuilder.FieldType.GetMethod("GetHashCode", Type.EmptyTypes), Type.EmptyTypes);
                }
                else
                {
                    getHashCodeIlGen.Emit(OpCodes.Ldfld, fieldBuilder);
                    // An interface declares no GetHashCode, so object's is called virtually.
                    getHashCodeIlGen.EmitCall(OpCodes.Callvirt, fieldBuilder.FieldType.GetMethod("GetHashCode", Type.EmptyTypes) ?? typeof(object).GetMethod("GetHashCode", Type.EmptyTypes), Type.EmptyTypes);
                }

                getHashCodeIlGen.Emit(OpCodes.Br_S, exitLabel);
                getHashCodeIlGen.MarkLabel(defaultLabel);
                getHashCodeIlGen.Emit(OpCodes.Ldc_I4_0);
                getHashCodeIlGen.Emit(OpCodes.Br_S, exitLabel);
                getHashCodeIlGen.MarkLabel(exitLabel);

                // The hash is the plain sum of each field's hash, starting from 0, so overflow
                // wraps silently. For fields hashing to 7 and 5 the result is 12; an interface
                // with no properties always hashes to 0.
                getHashCodeIlGen.Emit(OpCodes.Add);


                // PropertyBuilder with matching method builders for get/set.
                PropertyBuilder interfacePropertyBuilder = builder.DefineProperty(propertyInfo.Name,
                    propertyInfo.Attributes, propertyInfo.PropertyType, null);
                MethodBuilder interfacePropertyGetterBuilder = builder.DefineMethod($"get_{propertyInfo.Name}",
                    MethodAttributes.Public | MethodAttributes.HideBySig |
                    MethodAttributes.SpecialName | MethodAttributes.Virtual, propertyInfo.PropertyType, Type.EmptyTypes);
                ILGenerator interfacePropertyGetterIlGen = interfacePropertyGetterBuilder.GetILGenerator();
                interfacePropertyGetterIlGen.Emit(OpCodes.Ldarg_0);
                interfacePropertyGetterIlGen.Emit(OpCodes.Ldfld, fieldBuilder);
                interfacePropertyGetterIlGen.Emit(OpCodes.Ret);
                interfacePropertyBuilder.SetGetMethod(interfacePropertyGetterBuilder);
                // A getter is always emitted, but it only implements the interface when the
                // property can be read.
                if (propertyInfo.CanRead)
                {
                    builder.DefineMethodOverride(interfacePropertyGetterBuilder, propertyInfo.GetGetMethod());
                    overriddenMethodInfos.Add(propertyInfo.GetGetMethod());
                }

                // The setter writes the field directly, so after construction the stored value can
                // be changed through it and the hash changes too.
                MethodBuilder interfacePropertySetterBuilder = builder.DefineMethod($"set_{propertyInfo.Name}",
                    MethodAttributes.Public | MethodAttributes.HideBySig |
                    MethodAttributes.SpecialName | MethodAttributes.Virtual, null, new[] { propertyInfo.PropertyType });
                ILGenerator interfacePropertySetterIlGen = interfacePropertySetterBuilder.GetILGenerator();
                interfacePropertySetterIlGen.Emit(OpCodes.Ldarg_0);
                interfacePropertySetterIlGen.Emit(OpCodes.Ldarg_1);
                interfacePropertySetterIlGen.Emit(OpCodes.Stfld, fieldBuilder);
                interfacePropertySetterIlGen.Emit(OpCodes.Ret);
                interfacePropertyBuilder.SetSetMethod(interfacePropertySetterBuilder);
                // A setter is also always emitted; it is mapped only when the interface declares
                // one, and otherwise remains a method that is not exposed through the interface.
                if (propertyInfo.CanWrite)
                {
                    builder.DefineMethodOverride(interfacePropertySetterBuilder, propertyInfo.GetSetMethod());
                    overriddenMethodInfos.Add(propertyInfo.GetSetMethod());
                }
            }
            constructorIlGen.Emit(OpCodes.Ret);

            getHashCodeIlGen.Emit(OpCodes.Ret);
            builder.DefineMethodOverride(getHashCodeMethodBuilder, getHashCodeMethod);

            // The interface and all of its base interfaces, whose events and methods are implemented below.
            Type[] interfaceTypes = interfaceType.GetInterfaces().Prepend(interfaceType).ToArray();

            // Implement interface events, including those declared on base interfaces.
            foreach (EventInfo eventInfo in interfaceTypes.SelectMany(x => x.GetEvents(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                BindingFlags.FlattenHierarchy)))
            {
                EventBuilder eventBuilder = builder.DefineEvent(eventInfo.Name, eventInfo.Attributes, eventInfo.EventHandlerType);
                MethodBuilder addEventBuilder = builder.DefineMethod($"add_{eventInfo.Name}", MethodAttributes.Public | 
                    MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.Virtual, null,
                    new[] { eventInfo.EventHandlerType });
                // Event add and remove always throw, so subscribing to a proxy fails at runtime.
                addEventBuilder.GetILGenerator().ThrowException(typeof(NotImplementedException));
                eventBuilder.SetAddOnMethod(addEventBuilder);
                builder.DefineMethodOverride(addEventBuilder, eventInfo.AddMethod);
                overriddenMethodInfos.Add(eventInfo.AddMethod);

                MethodBuilder removeEventBuilder = builder.DefineMethod($"remove_{eventInfo.Name}", MethodAttributes.Public |
                    MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.Virtual, null,
                    new[] { eventInfo.EventHandlerType });
                removeEventBuilder.GetILGenerator().ThrowException(typeof(NotImplementedException));
                eventBuilder.SetRemoveOnMethod(removeEventBuilder);
                builder.DefineMethodOverride(removeEventBuilder, eventInfo.RemoveMethod);
                overriddenMethodInfos.Add(eventInfo.RemoveMethod);
            }

            // Define an override for all methods declared on the interface or its base interfaces that were not already overridden
            // during property and event implementation.
            foreach (MethodInfo implementedMethodInfo in interfaceTypes.SelectMany(x => x.GetMethods(BindingFlags.Instance | BindingFlags.Public |
                BindingFlags.NonPublic | BindingFlags.FlattenHierarchy)).Except(overriddenMethodInfos))
            {
                MethodBuilder implementedMethodBuilder = builder.DefineMethod(implementedMethodInfo.Name, MethodAttributes.Public |
                    MethodAttributes.Virtual, implementedMethodInfo.ReturnType,
                    implementedMethodInfo.GetParameters().Select(x => x.ParameterType).ToArray());
                implementedMethodBuilder.GetILGenerator().ThrowException(typeof(NotImplementedException));

                builder.DefineMethodOverride(implementedMethodBuilder, implementedMethodInfo);
            }

            // The type is only cached after it is created, so a failure during building leaves
            // nothing cached and the next call tries again.
            Type type = builder.CreateTypeInfo();
            return mInterfaceTypeProxyValueTypeMap.GetOrAdd(interfaceType, type);
        }
    }
}
