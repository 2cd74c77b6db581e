/*
 * Tests the type queries: implicit and explicit castability, collection and enumerable shape,
 * generic subtype and anonymous type checks, constant lookup, interface property lookup, and
 * whether a type is blittable or pinnable. Each nested type supplies one case, such as a class
 * with only an explicit operator or a struct holding a reference field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Universal.Common.Reflection.Extensions;
using Xunit;

namespace Universal.Common.Reflection.Tests.Extensions
{
    public class TypeExtensionsTests
    {
        public class Base { }
        public class Derived : Base { }
        public class Holder { public string Name; }
        public class Money
        {
            /// <summary>
            /// This explicit operator to int is Money's only conversion, so Money is castable to
            /// int but not to string.
            /// </summary>
            public static explicit operator int(Money money) { return 0; }
        }
        /// <summary>
        /// Implements only the generic ICollection&lt;int&gt;, not the non-generic ICollection,
        /// which separates the generic and non-generic collection checks.
        /// </summary>
        public class Numbers : ICollection<int>
        {
            public int Count { get { return 0; } }
            public bool IsReadOnly { get { return true; } }
            public void Add(int item) { }
            public void Clear() { }
            public bool Contains(int item) { return false; }
            public void CopyTo(int[] array, int arrayIndex) { }
            public bool Remove(int item) { return false; }
            public IEnumerator<int> GetEnumerator() { return Enumerable.Empty<int>().GetEnumerator(); }
            IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        }
        public class Settings
        {
            public const int Port = 80;
            public const string Host = "localhost";
            /// <summary>
            /// Timeout is static readonly, not const, so it must not appear among the constants.
            /// </summary>
            public static readonly int Timeout = 30;
        }
        public interface INamed { string Name { get; } }
        public interface IAged : INamed { int Age { get; } }
        public struct Pair { public int A; public double B; }
        public struct Named { public int A; public string Name; }
        public struct Cell { public int A; public double B; }
        public struct Flagged { public int A; public bool F; }

        [Fact]
        public void IsImplicitlyCastableTo()
        {
            Assert.True(typeof(short).IsImplicitlyCastableTo(typeof(double)));
            // Narrowing from double to short needs an explicit cast, so the implicit check fails.
            Assert.False(typeof(double).IsImplicitlyCastableTo(typeof(short)));
            Assert.True(typeof(Derived).IsImplicitlyCastableTo(typeof(Base)));
        }

        [Fact]
        public void IsCastableTo()
        {
            // An explicit cast allows a downcast from object, so it counts as castable.
            Assert.True(typeof(object).IsCastableTo(typeof(Base)));
            Assert.True(typeof(Money).IsCastableTo(typeof(int)));
            Assert.False(typeof(Money).IsCastableTo(typeof(string)));
            // An interface can be cast to a class that is not sealed, since a subclass might
            // implement it.
            Assert.True(typeof(INamed).IsCastableTo(typeof(Base)));
            // A nullable int is expected to be castable to long.
            Assert.True(typeof(int?).IsCastableTo(typeof(long)));
        }

        [Fact]
        public void IsCastableTo_AllowsExplicitValueTypeConversions()
        {
            Assert.True(typeof(double).IsCastableTo(typeof(int)));
            // Narrowing numeric conversions are explicit casts, so they count. No numeric
            // conversion reaches DateTime or string.
            Assert.True(typeof(long).IsCastableTo(typeof(byte)));
            Assert.False(typeof(int).IsCastableTo(typeof(DateTime)));
            Assert.False(typeof(int).IsCastableTo(typeof(string)));
        }

        [Fact]
        public void IsCastableTo_ComparesArrayElementsWithGenericInterfaceArguments()
        {
            // An array and IList<T> convert in either direction only when the element type equals
            // the generic argument.
            Assert.False(typeof(IList<int>).IsCastableTo(typeof(string[])));
            Assert.True(typeof(IList<string>).IsCastableTo(typeof(string[])));
            Assert.True(typeof(string[]).IsCastableTo(typeof(IList<string>)));
            Assert.False(typeof(string[]).IsCastableTo(typeof(IList<int>)));
        }

        [Fact]
        public void ShapeQueries()
        {
            Assert.True(typeof(List<int>).IsCollection());
            // Numbers lacks the non-generic ICollection, so IsCollection is false while the
            // generic checks pass. ArrayList is the reverse case.
            Assert.False(typeof(Numbers).IsCollection());
            Assert.True(typeof(Numbers).IsEnumerable());
            Assert.True(typeof(Numbers).IsGenericCollection());
            Assert.False(typeof(ArrayList).IsGenericCollection());
            Assert.True(typeof(Numbers).IsGenericEnumerable());
            Assert.False(typeof(ArrayList).IsGenericEnumerable());
            Assert.Equal(typeof(int), typeof(Numbers).GetGenericEnumerableType());
            // A non-generic sequence has no element type, so null is returned.
            Assert.Null(typeof(ArrayList).GetGenericEnumerableType());
            Assert.True(typeof(Numbers).IsGenericSubtype(typeof(Numbers)));
            Assert.True(typeof(Derived).IsGenericSubtype(typeof(Base)));
            // The test expects false against the open generic definition, even though Numbers
            // implements ICollection<int>.
            Assert.False(typeof(Numbers).IsGenericSubtype(typeof(ICollection<>)));
            Assert.True(new { A = 1 }.GetType().IsAnonymous());
            Assert.False(typeof(Base).IsAnonymous());
        }

        [Fact]
        public void GetConstants_ReturnsConstFieldsOfTheType()
        {
            // Only the const fields come back, in declaration order. Timeout is left out because
            // it is not const.
            Assert.Equal(new object[] { 80, "localhost" }, typeof(Settings).GetConstants());
            Assert.Equal(new[] { 80 }, typeof(Settings).GetConstants<int>());
            // Asking for long yields the int constant widened to 80L and leaves out the string.
            Assert.Equal(new[] { 80L }, typeof(Settings).GetConstants<long>());
        }

        [Fact]
        public void GetPublicProperties_IncludesBaseInterfaces()
        {
            // Name is declared on the base interface INamed, so it appears only because base
            // interfaces are searched too. Sorting makes the order fixed.
            Assert.Equal(new[] { "Age", "Name" }, typeof(IAged).GetPublicProperties().Select(x => x.Name).OrderBy(x => x));
        }

        [Fact]
        public void IsBlittableAndIsPinnable()
        {
            Assert.True(typeof(int).IsBlittable());
            Assert.True(typeof(Pair).IsBlittable());
            Assert.False(typeof(string).IsBlittable());
            // A struct is blittable only when every field is, and the string field in Named rules
            // it out.
            Assert.False(typeof(Named).IsBlittable());
            Assert.False(typeof(Holder).IsBlittable());
            // Arrays of blittable elements count as blittable, and as pinnable below.
            Assert.True(typeof(int[]).IsBlittable());

            Assert.True(typeof(int).IsPinnable());
            Assert.True(typeof(Pair).IsPinnable());
            Assert.False(typeof(Named).IsPinnable());
            Assert.False(typeof(Holder).IsPinnable());
            Assert.False(typeof(string).IsPinnable());
            Assert.True(typeof(double[]).IsPinnable());
        }

        [Fact]
        public void IsBlittable_DecidesArraysFromTheirElementType()
        {
            Assert.True(typeof(Cell[]).IsBlittable());
            // A jagged array's elements are arrays, which are reference types, so it is not
            // blittable.
            Assert.False(typeof(int[][]).IsBlittable());
            Assert.False(typeof(string[]).IsBlittable());
        }

        [Fact]
        public void IsBlittable_RejectsBoolAndChar()
        {
            // bool and char are expected to be non-blittable, and so is any struct that contains
            // one, as Flagged shows.
            Assert.False(typeof(bool).IsBlittable());
            Assert.False(typeof(char).IsBlittable());
            Assert.False(typeof(Flagged).IsBlittable());
            Assert.True(typeof(Pair).IsBlittable());
        }
    }
}
