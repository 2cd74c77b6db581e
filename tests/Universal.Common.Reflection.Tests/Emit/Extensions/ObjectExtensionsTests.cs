/*
 * Tests two ways of viewing an object through an interface it does not declare. As returns a proxy
 * that forwards every access to the live object. AsValueType returns a value-type copy of the
 * interface's properties, taken at the call. Both are expected to reject unsuitable input.
 */
using System;
using Universal.Common.Reflection.Emit.Extensions;
using Xunit;

namespace Universal.Common.Reflection.Tests.Emit.Extensions
{
    public class ObjectExtensionsTests
    {
        public interface IGreeter
        {
            string Name { get; set; }
            string Greet(string greeting, int times);
            string Shout(string text);
            int Count { get; }
            event EventHandler Greeted;
        }

        public class Greeter
        {
            public string Name { get; set; }
            public string Greet(string greeting, int times)
            {
                Greeted?.Invoke(this, EventArgs.Empty);
                return string.Join(" ", System.Linq.Enumerable.Repeat(greeting + " " + Name, times));
            }
            public event EventHandler Greeted;
            /// <summary>
            /// Shout and Count are static here, while IGreeter declares them as instance members,
            /// and the test expects the proxy to reach them anyway.
            /// </summary>
            public static string Shout(string text) { return text.ToUpper(); }
            public static int Count { get { return 3; } }
        }

        public interface IPoint
        {
            int X { get; set; }
        }

        public interface ILabelledPoint : IPoint
        {
            int Y { get; }
            string Label { get; }
        }

        public class Point : ILabelledPoint
        {
            public int X { get; set; }
            public int Y { get; set; }
            public string Label { get; set; }
        }

        [Fact]
        public void As_ForwardsMembersToTheWrappedObject()
        {
            var greeter = new Greeter { Name = "Ann" };
            var proxy = greeter.As<IGreeter>();
            var raised = 0;
            // The handler is added through the proxy, yet it fires when Greeter raises its own
            // event, so event subscription is forwarded.
            proxy.Greeted += (sender, e) => raised++;

            Assert.Equal("Ann", proxy.Name);
            proxy.Name = "Bob";
            Assert.Equal("Bob", greeter.Name);
            Assert.Equal("Hi Bob Hi Bob", proxy.Greet("Hi", 2));
            Assert.Equal(1, raised);
            Assert.Equal("HI", proxy.Shout("hi"));
            Assert.Equal(3, proxy.Count);
        }

        [Fact]
        public void As_RejectsAClass()
        {
            // The target type is a class, not an interface, so the call is expected to throw.
            Assert.Throws<InvalidOperationException>(() => new Greeter().As<Greeter>());
        }

        [Fact]
        public void AsValueType_CopiesThePropertiesAtTheCall()
        {
            var point = new Point { X = 7, Y = 5 };
            // X comes from the base interface IPoint, so the copy is expected to include inherited
            // properties. Label was never set and stays null.
            var copy = point.AsValueType<ILabelledPoint>();
            point.X = 1;

            Assert.True(copy.GetType().IsValueType);
            Assert.Equal(7, copy.X);
            Assert.Equal(5, copy.Y);
            Assert.Null(copy.Label);
        }

        [Fact]
        public void AsValueType_RejectsInvalidArguments()
        {
            Assert.Throws<ArgumentNullException>(() => ((object)null).AsValueType<IPoint>());
            // Greeter has no X property to copy into IPoint, and this is expected to throw.
            Assert.Throws<InvalidOperationException>(() => new Greeter().AsValueType<IPoint>());
        }
    }
}
