/*
 * Checks that DelegateKey compares by value: separately built keys with the same name, return type
 * and parameter types are equal, hash alike and find each other in a dictionary. It also checks
 * the key's two signature tests.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Universal.Common.Reflection.Tests
{
    public class DelegateKeyTests
    {
        [Fact]
        public void EqualKeysFindEachOther()
        {
            var key = new DelegateKey("Add", typeof(double), new[] { typeof(double), typeof(int) });
            var same = new DelegateKey("Add", typeof(double), new[] { typeof(double), typeof(int) });
            var lookup = new Dictionary<DelegateKey, string> { { key, "found" } };

            Assert.True(key == same);
            Assert.True(key.Equals(same));
            Assert.Equal(key.GetHashCode(), same.GetHashCode());
            Assert.Equal("found", lookup[same]);
            Assert.Equal(key, key.Clone());
            // The same types in a different order give a different key, so parameter order counts.
            Assert.False(key == new DelegateKey("Add", typeof(double), new[] { typeof(int), typeof(double) }));
        }

        [Fact]
        public void SignatureComparison()
        {
            var key = new DelegateKey("Add", typeof(double), new[] { typeof(double), typeof(int) });

            // The matching check is expected to accept a float argument where a double parameter
            // is declared, but the same-signature check is not. A different parameter count fails
            // both checks.
            Assert.True(key.HasMatchingSignature(new[] { typeof(float), typeof(int) }));
            Assert.False(key.HasSameSignature(new[] { typeof(float), typeof(int) }));
            Assert.True(key.HasSameSignature(new[] { typeof(double), typeof(int) }));
            Assert.False(key.HasMatchingSignature(new[] { typeof(double) }));
            Assert.False(key.HasSameSignature(new[] { typeof(double) }));
        }
    }
}
