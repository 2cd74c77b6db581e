using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;
using Universal.Common.Extensions;
using Universal.Common.Reflection.Emit.Extensions;

namespace Universal.Common.Reflection.Extensions
{
    /// <summary>
    /// Provides extension methods for Type objects.
    /// </summary>
    public static class TypeExtensions
    {
        /// <summary>
        /// Retrieves the constants of the specified Type as a list of objects.
        /// </summary>
        /// <param name="Type">The type to retrieve constants from.</param>
        /// <param name="bindingFlags">Specifies the BindingFlags used to filter the constants (default is FlattenHierarchy | Public | Static).</param>
        /// <returns>A list of objects representing the constants of the specified type.</returns>
        public static List<object> GetConstants(this Type Type, BindingFlags bindingFlags = (BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.Static))
        {
            return Type.GetConstants<object>(bindingFlags);
        }

        /// <summary>
        /// Retrieves the constants of a particular type from a given Type.
        /// </summary>
        /// <typeparam name="T">The type of constants to retrieve.</typeparam>
        /// <param name="Type">The Type object to search for constants.</param>
        /// <param name="bindingFlags">Optional. The BindingFlags to use for filtering the constants. Default is (FlattenHierarchy | Public | Static).</param>
        /// <returns>A list of constants of type T.</returns>
        public static List<T> GetConstants<T>(this Type Type, BindingFlags bindingFlags = (BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.Static))
        {
            // Literal and not init-only selects const fields only, since static readonly fields
            // are init-only. GetRawConstantValue returns the stored value, so an enum constant
            // comes back as its underlying integer. Each value is converted to T as C# converts
            // it, so an int constant can be read as a long.
            return Type.GetFields(bindingFlags).Where(x => x.IsLiteral && !x.IsInitOnly && x.FieldType.IsImplicitlyCastableTo(typeof(T))).Select(x => (T)(dynamic)x.GetRawConstantValue()).ToList();
        }

        /// <summary>
        /// Retrieves the generic enumerable type of a given type.
        /// </summary>
        /// <param name="Type">The type to retrieve the generic enumerable type from.</param>
        /// <returns>
        /// The generic enumerable type of the given type, or null if the given type does not implement the generic enumerable interface.
        /// </returns>
        public static Type? GetGenericEnumerableType(this Type Type)
        {
            // When a type implements IEnumerable<T> for several T, the first interface
            // GetInterfaces reports wins, and that order is not defined.
            var Interfaces = Type.GetInterfaces().Where(x => x.IsGenericType && x.GetGenericTypeDefinition().Equals(typeof(IEnumerable<>)));
            if (Interfaces.Any())
            {
                return Interfaces.First().GetGenericArguments()[0];
            }
            else { return null; }
        }

        /// <summary>
        /// Retrieves all public properties of a type.
        /// If the type is an interface, it also retrieves the properties of the interfaces it inherits.
        /// </summary>
        /// <param name="type">The type to retrieve properties from.</param>
        /// <returns>An array of PropertyInfo representing the public properties of the type.</returns>
        public static PropertyInfo[] GetPublicProperties(this Type type)
        {
            // GetProperties on an interface skips properties declared on its base interfaces, so
            // interfaces need the breadth-first walk below.
            if (type.IsInterface)
            {
                List<PropertyInfo> propertyInfos = new List<PropertyInfo>();

                // Tracks each interface already queued so that one reached through several paths
                // is read only once.
                List<Type> considered = new List<Type>();
                Queue<Type> queue = new Queue<Type>();
                considered.Add(type);
                queue.Enqueue(type);

                while (queue.Count > 0)
                {
                    Type subType = queue.Dequeue();
                    foreach (var item in subType.GetInterfaces())
                    {
                        if (!considered.Contains(item))
                        {
                            considered.Add(item);
                            queue.Enqueue(item);
                        }
                    }

                    var newPropertyInfos = subType.GetProperties(BindingFlags.FlattenHierarchy | BindingFlags.Instance | BindingFlags.Public)
                      .Where(x => !propertyInfos.Contains(x));

                    // Each batch goes in at the front, so the last interface visited ends up first
                    // in the result. A property is left out only if the same PropertyInfo is
                    // already in the list.
                    propertyInfos.InsertRange(0, newPropertyInfos);
                }

                return propertyInfos.ToArray();
            }

            return type.GetProperties(BindingFlags.FlattenHierarchy | BindingFlags.Instance | BindingFlags.Public);
        }

        public static bool IsAnonymous(this Type type)
        {
            // Both checks are needed, because a lambda closure class is also compiler-generated
            // but has no AnonymousType in its name.
            bool HasCompilerGeneratedAttribute = type.GetCustomAttributes(typeof(CompilerGeneratedAttribute), false).Count() > 0;
            bool IncludesAnonymousTypeInName = type.FullName.Contains("AnonymousType");
            return HasCompilerGeneratedAttribute && IncludesAnonymousTypeInName;
        }

        /// <summary>
        /// Seeded with the primitive blittable types. IsBlittable adds each struct it accepts, so
        /// this shared set grows with no locking.
        /// </summary>
        private static HashSet<Type> BlittableTypes = new HashSet<Type>()
        {
            typeof(byte), typeof(sbyte),
            typeof(short), typeof(ushort),
            typeof(int), typeof(uint),
            typeof(long), typeof(ulong),
            typeof(nint), typeof(nuint),
            typeof(float), typeof(double),
        };

        /// <summary>
        /// Checks if the given Type is blittable.
        /// </summary>
        /// <param name="Type">The Type to check.</param>
        /// <returns>True if the Type is blittable, false otherwise.</returns>
        public static bool IsBlittable(this Type Type)
        {
            if (Type.IsArray)
            {
                // An array counts when its element type is a blittable value type.
                return Type.GetElementType().IsValueType && Type.GetElementType().IsBlittable();
            }

            if (BlittableTypes.Contains(Type))
            {
                return true;
            }

            // bool and char, the primitives left out of the set, are not blittable, and their
            // own fields are not walked.
            if (Type.IsValueType && !Type.IsPrimitive)
            {
                var structLayoutAttribute = Type.GetCustomAttribute<StructLayoutAttribute>();

                // An auto-layout struct has no fixed field order, so it is rejected before its
                // fields are examined.
                if (structLayoutAttribute?.Value == LayoutKind.Auto)
                {
                    return false;
                }

                // A struct with no instance fields passes this test and is cached as blittable. An
                // array field always fails it.
                bool AllFieldsBlittable = Type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                     .All(x => !x.FieldType.IsArray && IsBlittable(x.FieldType));

                if (AllFieldsBlittable)
                {
                    BlittableTypes.Add(Type);
                    return true;
                }
            }

            return false;
        }

        private static readonly Dictionary<KeyValuePair<Type, Type>, bool> CastCache = new Dictionary<KeyValuePair<Type, Type>, bool>();

        public static bool IsCastableTo(this Type from, Type to)
        {
            if (from == null)
            {
                throw new NullReferenceException();
            }

            if (to == null)
            {
                throw new NullReferenceException();
            }

            // This test runs in the opposite direction to IsImplicitlyCastableTo, so a true here
            // means a value of to fits in from.
            if (from.IsAssignableFrom(to) || from.IsImplicitlyCastableTo(to))
            {
                return true;
            }

            var Key = new KeyValuePair<Type, Type>(from, to);

            if (CastCache.TryGetValue(Key, out bool CanCast))
            {
                return CanCast;
            }

            Type? fromUnderlying = Nullable.GetUnderlyingType(from),
                toUnderlying = Nullable.GetUnderlyingType(to);

            // Nullable wrappers are stripped and the test repeats on the underlying types. That
            // result is not stored under the original pair.
            if (fromUnderlying != null || toUnderlying != null)
            {
                return (fromUnderlying ?? from).IsCastableTo(toUnderlying ?? to);
            }

            if (from.IsValueType)
            {
                try
                {
                    // The lambda is only used to get a MethodInfo for AttemptExplicitCast, which
                    // is then closed over from and to and invoked. No throw means castable.
                    Expression<Action> expression = () => AttemptExplicitCast<object, object>();
                    if (expression == null)
                    {
                        throw new NullReferenceException();
                    }

                    // If MakeGenericMethod or Invoke throws, for example on a pointer or byref
                    // type, the pair is treated as not castable.
                    ((MethodCallExpression)expression.Body)
                        .Method.GetGenericMethodDefinition()
                        .MakeGenericMethod(from, to)
                        .Invoke(null, new object[0]);
                    CanCast = true;
                }
                catch (Exception)
                {
                    CanCast = false;
                }
            }
            else
            {
                CanCast = from.IsNonValueTypeExplicitlyCastableTo(to);
            }

            // The result is cached for both value and reference types. The dictionary is static
            // and has no locking.
            CastCache[Key] = CanCast;

            return CanCast;
        }

        public static bool IsCollection(this Type Type)
        {
            // The name is matched against the interface's simple name, so only the non-generic
            // ICollection is found. List<T> matches, while a type that implements only
            // ICollection<T> does not.
            return !(Type.GetInterface("ICollection") == null);
        }

        public static bool IsEnumerable(this Type Type)
        {
            return !(Type.GetInterface("IEnumerable") == null);
        }

        /// <summary>
        /// Determines whether the specified type implements the generic collection interface.
        /// </summary>
        /// <param name="Type">The type to check.</param>
        /// <returns>True if the specified type implements the generic collection interface; otherwise, false.</returns>
        public static bool IsGenericCollection(this Type Type)
        {
            return (Type.GetInterfaces().Where(x => x.IsGenericType && x.GetGenericTypeDefinition().Equals(typeof(ICollection<>)))).Any();
        }

        /// <summary>
        /// Determines whether the specified <see cref="Type"/> is a generic enumerable type.
        /// </summary>
        /// <param name="Type">The <see cref="Type"/> to examine.</param>
        /// <returns><c>true</c> if the <see cref="Type"/> is a generic enumerable type; otherwise, <c>false</c>.</returns>
        public static bool IsGenericEnumerable(this Type Type)
        {
            return (Type.GetInterfaces().Where(x => x.IsGenericType && x.GetGenericTypeDefinition().Equals(typeof(IEnumerable<>)))).Any();
        }

        /// <summary>
        /// Determines whether the specified type is a subtype of a generic type.
        /// </summary>
        /// <param name="Type">The type to check.</param>
        /// <param name="genericType">The generic type to compare against.</param>
        /// <returns>True if the specified type is a subtype of the generic type; otherwise, false.</returns>
        public static bool IsGenericSubtype(this Type Type, Type genericType)
        {
            // Only the base-class chain is walked. Interfaces are never checked, and object is
            // never matched.
            while (Type != null && Type != typeof(object))
            {
                var cur = Type.IsGenericType ? Type.GetGenericTypeDefinition() : Type;
                if (genericType == cur)
                {
                    return true;
                }
                Type = Type.BaseType;
            }
            return false;
        }

        private static readonly Dictionary<KeyValuePair<Type, Type>, bool> ImplicitCastCache = new Dictionary<KeyValuePair<Type, Type>, bool>();

        public static bool IsImplicitlyCastableTo(this Type from, Type to)
        {
            if (from == null)
            {
                throw new NullReferenceException();
            }

            if (to == null)
            {
                throw new NullReferenceException();
            }

            if (to.IsAssignableFrom(from))
            {
                return true;
            }

            var Key = new KeyValuePair<Type, Type>(from, to);

            if (ImplicitCastCache.TryGetValue(Key, out bool CanCast))
            {
                return CanCast;
            }

            try
            {
                // The cast is tried by running a dynamic List<TTo>.Add call with a TFrom argument.
                // The C# runtime binder accepts it only when an implicit conversion exists, so no
                // conversion rules are rewritten here.
                Expression<Func<bool>> expression = () => AttemptImplicitCast<object, object>();
                if (expression == null)
                {
                    throw new NullReferenceException();
                }

                CanCast = (bool)((MethodCallExpression)expression.Body)
                    .Method.GetGenericMethodDefinition()
                    .MakeGenericMethod(from, to)
                    .Invoke(null, new object[0]);
            }
            catch (Exception)
            {
                CanCast = false;
            }

            ImplicitCastCache[Key] = CanCast;

            return CanCast;
        }

        private static Dictionary<Type, bool> PinnabilityCache = new Dictionary<Type, bool>();

        /// <summary>
        /// Determines whether the specified type is pinnable.
        /// </summary>
        /// <param name="Type">The type to check for pinnability.</param>
        /// <returns>True if the type is pinnable; otherwise, false.</returns>
        public static bool IsPinnable(this Type Type)
        {
            // Array results are never stored. Only the non-array path below adds entries to the
            // cache.
            if (PinnabilityCache.ContainsKey(Type))
            {
                return PinnabilityCache[Type];
            }

            if (Type.IsArray)
            {
                return Type.GetElementType().IsValueType && Type.GetElementType().IsPinnable();
            }

            try
            {
                // An uninitialized instance is pinned and released again. A type the runtime
                // cannot pin, such as one holding object references, throws, and that throw
                // becomes the false result. Abstract types and interfaces also throw here and
                // become false.
                GCHandle.Alloc(System.Runtime.Serialization.FormatterServices.GetUninitializedObject(Type), GCHandleType.Pinned).Free();
                PinnabilityCache.Add(Type, true);
                return true;
            }
            catch
            {
                PinnabilityCache.Add(Type, false);
                return false;
            }
        }

        #region Private Methods

        private static void AttemptExplicitCast<TFrom, TTo>()
        {
            var Dynamic = CallSite<Func<CallSite, TFrom, TTo>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.Convert(CSharpBinderFlags.ConvertExplicit, typeof(TTo), MethodBase.GetCurrentMethod().DeclaringType));
            Dynamic.Target(Dynamic, default(TFrom));
        }

        private static bool AttemptImplicitCast<TFrom, TTo>()
        {
            // The list gives the binder a real Add(TTo) overload, and its element type controls
            // the conversion it looks for.
            List<TTo> Values = new List<TTo>(1);

            var Dynamic = CallSite<Action<CallSite, object, TFrom>>.Create(Microsoft.CSharp.RuntimeBinder.Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, "Add", null, MethodBase.GetCurrentMethod().DeclaringType, new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null), CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null) }));

            try
            {
                // The default value of TFrom is passed in, so a null reference is enough to test a
                // reference-type conversion.
                Dynamic.Target(Dynamic, Values, default(TFrom));

                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsNonValueTypeExplicitlyCastableTo(this Type from, Type to)
        {
            // A cast between an interface and an unsealed class can succeed at runtime through a
            // derived type, so it is accepted without further checks.
            if ((to.IsInterface && !from.IsSealed) || (from.IsInterface && !to.IsSealed))
            {
                return true;
            }

            var ArrayPart = (from.IsArray && !from.GetElementType().IsValueType) ? from : ((to.IsArray && !to.GetElementType().IsValueType) ? to : null);

            if (ArrayPart != null)
            {
                var genericInterfaceType = (from.IsInterface && from.IsGenericType) ? from : ((to.IsInterface && to.IsGenericType) ? to : null);
                if (genericInterfaceType != null)
                {
                    return ArrayPart.GetInterfaces()
                        .Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == genericInterfaceType.GetGenericTypeDefinition()
                            && i.GetGenericArguments().Zip(genericInterfaceType.GetGenericArguments(), (ia, ta) => ta.IsAssignableFrom(ia) || ia.IsAssignableFrom(ta)).All(b => b));
                }
            }

            // User-defined conversion operators are collected from both sides, and each must
            // accept from or a type related to it.
            var Methods = from.GetMethods(BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.Static)
                         .Concat(to.GetMethods(BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.Static))
                         .Where(m =>
                                 (m.Name == "op_Explicit" || m.Name == "op_Implicit")
                                 && m.Attributes.HasFlag(MethodAttributes.SpecialName)
                                 && m.GetParameters().Length == 1
                                 && (m.GetParameters()[0].ParameterType.IsAssignableFrom(from) || from.IsAssignableFrom(m.GetParameters()[0].ParameterType))
                         );

            // For primitive targets, an operator whose result can be cast on to the target is
            // enough, for example an operator to int when the target is long.
            if (to.IsPrimitive && typeof(IConvertible).IsAssignableFrom(to))
            {
                return Methods.Any(m => m.ReturnType.IsCastableTo(to));
            }

            return Methods
                .Any(m => m.ReturnType == to);
        }
        #endregion
    }
}
