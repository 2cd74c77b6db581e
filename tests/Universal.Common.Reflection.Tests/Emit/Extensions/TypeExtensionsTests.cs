using System;
using Universal.Common.Reflection.Emit.Extensions;
using Xunit;
using static Universal.Common.Reflection.Tests.Emit.Extensions.ObjectExtensionsTests;

namespace Universal.Common.Reflection.Tests.Emit.Extensions
{
    public class TypeExtensionsTests
    {
        [Fact]
        public void CreateProxyValueType_BuildsOneTypePerInterface()
        {
            Assert.Same(typeof(ILabelledPoint).CreateProxyValueType(), typeof(ILabelledPoint).CreateProxyValueType());
            Assert.Throws<ArgumentException>(() => typeof(Point).CreateProxyValueType());
        }

        [Fact]
        public void ProxyValueType_HashesAndComparesByValue()
        {
            var copy = new Point { X = 7, Y = 5 }.AsValueType<ILabelledPoint>();

            Assert.Equal(12, copy.GetHashCode());
            Assert.Equal(copy, new Point { X = 7, Y = 5 }.AsValueType<ILabelledPoint>());
            Assert.NotEqual(copy, new Point { X = 7, Y = 6 }.AsValueType<ILabelledPoint>());
        }
    }
}
