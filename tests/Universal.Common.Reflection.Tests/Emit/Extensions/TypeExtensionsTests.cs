/*
 * Tests the value type generated for an interface. One type is built per interface and reused, and
 * classes are rejected. Methods it cannot implement throw. Its hash code and equality come from
 * the property values.
 */
using System;
using System.Collections.Generic;
using Universal.Common.Reflection.Emit.Extensions;
using Xunit;
using static Universal.Common.Reflection.Tests.Emit.Extensions.ObjectExtensionsTests;

namespace Universal.Common.Reflection.Tests.Emit.Extensions
{
    public class TypeExtensionsTests
    {
        public interface IShape { double Area(); event EventHandler Moved; }
        public interface INamedShape : IShape { string Name { get; } }
        public interface ITagged { IEnumerable<string> Tags { get; } }
        public interface IDated { DayOfWeek Day { get; } KeyValuePair<int, int> Range { get; } }
        public class Entry : ITagged, IDated
        {
            public IEnumerable<string> Tags { get; set; }
            public DayOfWeek Day { get; set; }
            public KeyValuePair<int, int> Range { get; set; }
        }

        [Fact]
        public void CreateProxyValueType_BuildsOneTypePerInterface()
        {
            // Both calls return the same Type instance, so the generated type is reused.
            Assert.Same(typeof(ILabelledPoint).CreateProxyValueType(), typeof(ILabelledPoint).CreateProxyValueType());
            Assert.Throws<ArgumentException>(() => typeof(Point).CreateProxyValueType());
            // Area is a method, not a property, and the generated type is expected to throw
            // NotImplementedException when it is called.
            Assert.Throws<NotImplementedException>(() => ((IShape)Activator.CreateInstance(typeof(INamedShape).CreateProxyValueType())).Area());
        }

        [Fact]
        public void ProxyValueType_HashesAndComparesByValue()
        {
            var copy = new Point { X = 7, Y = 5 }.AsValueType<ILabelledPoint>();

            // With X = 7, Y = 5 and Label null, the expected hash is 7 + 5 = 12: each property's
            // hash is added and the null label adds nothing.
            Assert.Equal(12, copy.GetHashCode());
            Assert.Equal(copy, new Point { X = 7, Y = 5 }.AsValueType<ILabelledPoint>());
            Assert.NotEqual(copy, new Point { X = 7, Y = 6 }.AsValueType<ILabelledPoint>());

            var tags = new[] { "a" };
            // An array property contributes its own reference hash, not a hash of its elements.
            Assert.Equal(tags.GetHashCode(), new Entry { Tags = tags }.AsValueType<ITagged>().GetHashCode());
            var range = new KeyValuePair<int, int>(1, 2);
            // DayOfWeek.Friday has the value 5, so the expected hash is 5 plus the pair's hash.
            Assert.Equal(5 + range.GetHashCode(), new Entry { Day = DayOfWeek.Friday, Range = range }.AsValueType<IDated>().GetHashCode());
        }
    }
}
