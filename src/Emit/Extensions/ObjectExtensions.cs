/*
 * Wraps an object in a type generated at run time, so the object can be used through an interface.
 * As builds the wrapper type with CreateProxyInterfaceType. AsValueType instead instantiates the
 * type returned by CreateProxyValueType. In both cases Activator calls the generated constructor
 * with the object as its only argument. The built type keeps the object in a public field and
 * forwards each public property accessor, each method and each public event accessor of the
 * object's type to it. Members whose names match the interface are bound to the interface members,
 * and CreateTypeInfo runs last, once every member has been defined.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Universal.Common.Reflection.Extensions;

namespace Universal.Common.Reflection.Emit.Extensions
{
    /// <summary>
    /// Provides extension methods for objects to facilitate casting and proxy generation.
    /// </summary>
    public static class ObjectExtensions
    {
        /// <summary>
        /// Casts the specified object to the specified interface type.
        /// </summary>
        /// <typeparam name="T">The interface type to cast to.</typeparam>
        /// <param name="object">The object to be cast.</param>
        /// <returns>The cast object as an instance of the specified interface type.</returns>
        /// <exception cref="InvalidOperationException">Thrown when the specified type is not an interface.</exception>
        public static T As<T>(this object @object) where T : class
        {
            // The object is not checked against the interface here. Binding is by name when the
            // type is built. A null object fails at GetType with a NullReferenceException before
            // anything is generated.
            if (typeof(T).IsInterface)
            {
                // Each call builds a new dynamic assembly and type, so two calls for the same
                // object type and interface produce two distinct proxy types.
                return (T)Activator.CreateInstance(CreateProxyInterfaceType(@object.GetType(), typeof(T)), new object[] { @object });
            }
            else { throw new InvalidOperationException("Only interfaces are supported by this operation."); }
        }

        /// <summary>
        /// Casts the specified object as a value type of the specified interface type.
        /// </summary>
        /// <typeparam name="T">The interface type to cast the object to.</typeparam>
        /// <param name="object">The object to be cast.</param>
        /// <returns>The cast object as the specified interface type.</returns>
        /// <exception cref="ArgumentNullException">Thrown when the specified object is null.</exception>
        /// <exception cref="InvalidOperationException">Thrown when the specified type is not an interface or the object does not implement the specified interface.</exception>
        public static T AsValueType<T>(this object @object) where T : class
        {
            // The null check comes first because the GetType calls below need an instance.
            if (@object == null)
            {
                throw new ArgumentNullException(nameof(@object));
            }

            if (typeof(T).IsInterface)
            {
                // GetInterfaces includes interfaces inherited through base types and base
                // interfaces, so an object implementing a derived interface of T also passes.
                if (@object.GetType().GetInterfaces().Contains(typeof(T)))
                {
                    // The type from CreateProxyValueType must have a constructor that accepts this
                    // object, or Activator throws.
                    return (T)Activator.CreateInstance(typeof(T).CreateProxyValueType(), new object[] { @object });
                }
                else { throw new InvalidOperationException(string.Format("{0} does not implement {1}.", @object.GetType(), typeof(T))); }
            }
            else { throw new InvalidOperationException("Only interfaces are supported by this operation."); }
        }

        /// <summary>
        /// Creates a proxy interface type that implements the specified interface type and wraps the specified object type.
        /// </summary>
        /// <param name="objectType">The type of the object to be wrapped by the proxy interface type.</param>
        /// <param name="interfaceType">The type of the interface to be implemented by the proxy interface type.</param>
        /// <returns>A type that implements the specified interface type and wraps the specified object type.</returns>
        private static Type CreateProxyInterfaceType(Type objectType, Type interfaceType)
        {
            // The dynamic assembly reuses the executing assembly's name. Run access keeps it in
            // memory only.
            var assemblyName = Assembly.GetExecutingAssembly().GetName();
            // The generated class takes the wrapped type's full name, inside its own module.
            var classType = AssemblyBuilder
                .DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Run)
                .DefineDynamicModule("DynamicModule")
                .DefineType(objectType.FullName, TypeAttributes.Public | TypeAttributes.BeforeFieldInit | TypeAttributes.AutoClass);

            // Every abstract member of the interface must be bound by a DefineMethodOverride
            // below, or CreateTypeInfo throws a TypeLoadException.
            classType.AddInterfaceImplementation(interfaceType);

            // Each instance forwarder loads this field to reach the wrapped object.
            FieldBuilder Field = classType.DefineField("Object", objectType, FieldAttributes.Public);

            ConstructorBuilder
                Constructor = classType.DefineConstructor(MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, CallingConventions.Standard, new[] { objectType });

            ILGenerator
                ConstructorILGenerator = Constructor.GetILGenerator();

            // Argument 0 is the new proxy and argument 1 the wrapped object. Stfld stores the
            // object into the field on the proxy.
            ConstructorILGenerator.Emit(OpCodes.Ldarg_0);
            ConstructorILGenerator.Emit(OpCodes.Ldarg_1);
            ConstructorILGenerator.Emit(OpCodes.Stfld, Field);
            ConstructorILGenerator.Emit(OpCodes.Ret);

            // The search includes non-public and static properties. A property is defined for each
            // of them, but only public accessors get a forwarding body.
            foreach (var Property in objectType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy))
            {
                // The interface property is matched by name alone. When it is null, the accessors
                // below stay ordinary public virtual methods on the proxy.
                PropertyInfo InterfaceProperty = interfaceType.GetProperty(Property.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy);

                // Passing null for the parameter types means the property is defined without index
                // parameters.
                var PropertyBuilder = classType.DefineProperty(Property.Name, Property.Attributes, Property.PropertyType, null);

                if (Property.GetGetMethod(true) != null && Property.GetGetMethod(true).IsPublic)
                {
                    // Virtual is required for DefineMethodOverride to accept this method as an
                    // interface implementation. SpecialName marks it as an accessor.
                    MethodBuilder
                        GetMethod = classType.DefineMethod("get_" + Property.Name, MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.Virtual, Property.PropertyType, Type.EmptyTypes);

                    ILGenerator GetMethodILGenerator = GetMethod.GetILGenerator();
                    // Callvirt on the instance field works for reference types only. A static
                    // getter is called directly, without the wrapped object.
                    if (!Property.GetGetMethod().IsStatic)
                    {
                        GetMethodILGenerator.Emit(OpCodes.Ldarg_0);
                        GetMethodILGenerator.Emit(OpCodes.Ldfld, Field);
                    }
                    // The getter's return value stays on the stack for Ret. With a static getter
                    // nothing was loaded before the call.
                    GetMethodILGenerator.EmitCall(Property.GetGetMethod().IsStatic ? OpCodes.Call : OpCodes.Callvirt, Property.GetGetMethod(), Type.EmptyTypes);
                    GetMethodILGenerator.Emit(OpCodes.Ret);

                    PropertyBuilder.SetGetMethod(GetMethod);
                    // The interface getter must exist and be public before the proxy getter is
                    // bound to it.
                    if (InterfaceProperty != null && InterfaceProperty.GetGetMethod(true) != null && InterfaceProperty.GetGetMethod(true).IsPublic)
                    {
                        classType.DefineMethodOverride(GetMethod, InterfaceProperty.GetGetMethod());
                    }
                }

                if (Property.GetSetMethod(true) != null && Property.GetSetMethod(true).IsPublic)
                {
                    MethodBuilder
                        SetMethod = classType.DefineMethod("set_" + Property.Name, MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.Virtual, null, new Type[] { Property.PropertyType });

                    ILGenerator SetMethodILGenerator = SetMethod.GetILGenerator();
                    if (!Property.GetSetMethod().IsStatic)
                    {
                        SetMethodILGenerator.Emit(OpCodes.Ldarg_0);
                        SetMethodILGenerator.Emit(OpCodes.Ldfld, Field);
                    }
                    // Argument 1 of the setter is the assigned value. It is pushed after the
                    // target object, matching the order of the wrapped setter's call.
                    SetMethodILGenerator.Emit(OpCodes.Ldarg_1);
                    SetMethodILGenerator.EmitCall(Property.GetSetMethod().IsStatic ? OpCodes.Call : OpCodes.Callvirt, Property.GetSetMethod(), Type.EmptyTypes);
                    SetMethodILGenerator.Emit(OpCodes.Ret);

                    PropertyBuilder.SetSetMethod(SetMethod);
                    // This mirrors the getter binding, with the interface setter as the target.
                    if (InterfaceProperty != null && InterfaceProperty.GetSetMethod(true) != null && InterfaceProperty.GetSetMethod(true).IsPublic)
                    {
                        classType.DefineMethodOverride(SetMethod, InterfaceProperty.GetSetMethod());
                    }
                }
            }

            // IsSpecialName filters out property and event accessors, which were handled above,
            // and operator methods. Inherited methods such as ToString are kept, so they are
            // forwarded too.
            foreach (var Method in objectType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy).Where(x => !x.IsSpecialName))
            {
                // The interface method must match by name and by exact parameter types, otherwise
                // the result is null.
                var InterfaceMethod = interfaceType.GetMethod(Method.Name, Method.GetParameters().Select(x => x.ParameterType).ToArray());

                // The forwarder copies the return and parameter types, so its signature can
                // satisfy the interface method found above.
                MethodBuilder MethodOverride = classType.DefineMethod(Method.Name, MethodAttributes.Public | MethodAttributes.Virtual, Method.ReturnType, Method.GetParameters().Select(x => x.ParameterType).ToArray());

                ILGenerator MethodILGenerator = MethodOverride.GetILGenerator();
                // A static method is called directly, without the wrapped object.
                if (!Method.IsStatic)
                {
                    MethodILGenerator.Emit(OpCodes.Ldarg_0);
                    MethodILGenerator.Emit(OpCodes.Ldfld, Field);
                }
                for (int i = 0; i < Method.GetParameters().Length; i++)
                {
                    // Arguments are pushed from index 1, because index 0 is the proxy itself. For
                    // a method (int a, string b) this loads arguments 1 and 2 in order.
                    MethodILGenerator.Emit(OpCodes.Ldarg, (short)(i + 1));
                }
                // A non-void result is left on the stack and returned by Ret. A void method leaves
                // the stack empty.
                MethodILGenerator.EmitCall(Method.IsStatic ? OpCodes.Call : OpCodes.Callvirt, Method, Type.EmptyTypes);
                MethodILGenerator.Emit(OpCodes.Ret);

                if (InterfaceMethod != null)
                {
                    // Interface instance methods are abstract or virtual, so this lets them be
                    // bound while static interface members are skipped.
                    if (InterfaceMethod.IsVirtual || InterfaceMethod.IsAbstract)
                    {
                        classType.DefineMethodOverride(MethodOverride, InterfaceMethod);
                    }
                }
            }

            foreach (var Event in objectType.GetEvents(BindingFlags.FlattenHierarchy | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static))
            {
                EventInfo InterfaceEvent = interfaceType.GetEvent(Event.Name, BindingFlags.FlattenHierarchy | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);

                // The event is defined with the same attributes and handler type as on the wrapped
                // type. Its accessors are attached only when they are public.
                var EventBuilder = classType.DefineEvent(Event.Name, Event.Attributes, Event.EventHandlerType);

                if (Event.GetAddMethod(true).IsPublic)
                {
                    MethodBuilder EventOverride = classType.DefineMethod("add_" + Event.Name, MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.Virtual, null, new Type[] { Event.EventHandlerType });

                    ILGenerator AddMethodILGenerator = EventOverride.GetILGenerator();
                    if (!Event.GetAddMethod().IsStatic)
                    {
                        AddMethodILGenerator.Emit(OpCodes.Ldarg_0);
                        AddMethodILGenerator.Emit(OpCodes.Ldfld, Field);
                    }
                    AddMethodILGenerator.Emit(OpCodes.Ldarg_1);
                    // Argument 1 is the handler delegate, which is passed on to the wrapped add
                    // accessor.
                    AddMethodILGenerator.EmitCall(Event.GetAddMethod().IsStatic ? OpCodes.Call : OpCodes.Callvirt, Event.GetAddMethod(), Type.EmptyTypes);
                    AddMethodILGenerator.Emit(OpCodes.Ret);

                    EventBuilder.SetAddOnMethod(EventOverride);
                    if (InterfaceEvent != null)
                    {
                        // The interface event's add accessor must be public before the proxy's add
                        // method is bound to it.
                        if (InterfaceEvent.GetAddMethod(true).IsPublic)
                        {
                            classType.DefineMethodOverride(EventOverride, InterfaceEvent.GetAddMethod());
                        }
                    }
                }

                if (Event.GetRemoveMethod(true).IsPublic)
                {
                    MethodBuilder EventOverride = classType.DefineMethod("remove_" + Event.Name, MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.Virtual, null, new Type[] { Event.EventHandlerType });

                    ILGenerator RemoveMethodILGenerator = EventOverride.GetILGenerator();
                    if (!Event.GetRemoveMethod().IsStatic)
                    {
                        RemoveMethodILGenerator.Emit(OpCodes.Ldarg_0);
                        RemoveMethodILGenerator.Emit(OpCodes.Ldfld, Field);
                    }
                    RemoveMethodILGenerator.Emit(OpCodes.Ldarg_1);
                    // The handler is forwarded to the wrapped remove accessor the same way the add
                    // accessor forwards it.
                    RemoveMethodILGenerator.EmitCall(Event.GetRemoveMethod().IsStatic ? OpCodes.Call : OpCodes.Callvirt, Event.GetRemoveMethod(), Type.EmptyTypes);
                    RemoveMethodILGenerator.Emit(OpCodes.Ret);

                    EventBuilder.SetRemoveOnMethod(EventOverride);
                    if (InterfaceEvent != null)
                    {
                        if (InterfaceEvent.GetRemoveMethod(true).IsPublic)
                        {
                            classType.DefineMethodOverride(EventOverride, InterfaceEvent.GetRemoveMethod());
                        }
                    }
                }
            }

            // CreateTypeInfo completes the type, so no member can be added after it. The returned
            // TypeInfo is itself a Type.
            return classType.CreateTypeInfo();
        }
    }
}
