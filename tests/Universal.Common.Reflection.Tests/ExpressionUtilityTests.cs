/*
 * Tests the text-to-lambda parser and the member-to-field resolver. The parser takes lambda text
 * plus one type per parameter. It is expected to build a compilable expression, give a numeric
 * literal the type of the other operand, read negative numbers and reject malformed text. The
 * resolver is expected to map properties to their backing fields and fields to themselves, and to
 * reject members of other types.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Xunit;

namespace Universal.Common.Reflection.Tests
{
    public class ExpressionUtilityTests
    {
        public class Person
        {
            public double Height;
            public int Age { get; set; }
            public string Name { get; set; }
            public long Count { get; set; }
            public decimal? Price { get; set; }
        }

        public class Other
        {
            public int Value { get; set; }
        }

        [Fact]
        public void DeserializeLambdaExpression_BuildsAWorkingLambda()
        {
            // Each operand of AndAlso sits in its own parentheses, the form the parser is expected
            // to accept.
            var isBob = (Func<Person, bool>)ExpressionUtility.DeserializeLambdaExpression("(x) => (x.Age > 18) AndAlso (x.Name == \"Bob\")", typeof(Person)).Compile();
            Assert.True(isBob(new Person { Age = 20, Name = "Bob" }));
            Assert.False(isBob(new Person { Age = 10, Name = "Bob" }));
            // A single parameter may omit the parentheses, and member access can chain, here on to
            // string.Length.
            Assert.True(((Func<Person, bool>)ExpressionUtility.DeserializeLambdaExpression("x => x.Name.Length == 3", typeof(Person)).Compile())(new Person { Name = "Bob" }));

            var sum = (Func<int, int, int>)ExpressionUtility.DeserializeLambdaExpression("(a, b) => (a + b) * 2", typeof(int), typeof(int)).Compile();
            // (3 + 4) * 2 = 14, with the parameter types taken in order from the two typeof
            // arguments.
            Assert.Equal(14, sum(3, 4));
        }

        [Fact]
        public void DeserializeLambdaExpression_TypesANumericLiteralLikeTheOtherOperand()
        {
            // Height is a double field, so the literal 5 becomes the double constant 5.0 rather
            // than an int.
            var body = (BinaryExpression)ExpressionUtility.DeserializeLambdaExpression("x => x.Height > 5", typeof(Person)).Body;
            Assert.Equal(typeof(double), body.Right.Type);
            Assert.Equal(5.0, ((ConstantExpression)body.Right).Value);
            Assert.True(((Func<Person, bool>)ExpressionUtility.DeserializeLambdaExpression("x => x.Count > 5", typeof(Person)).Compile())(new Person { Count = 6 }));
            // The literal may stand on the left, and it is expected to be converted to Price's
            // nullable decimal type.
            Assert.True(((Func<Person, bool>)ExpressionUtility.DeserializeLambdaExpression("x => 1.5 == x.Price", typeof(Person)).Compile())(new Person { Price = 1.5m }));
        }

        [Fact]
        public void DeserializeLambdaExpression_ParsesALoneNegativeNumber()
        {
            Assert.Equal(-5, ((Func<int, int>)ExpressionUtility.DeserializeLambdaExpression("x => -5", typeof(int)).Compile())(0));
            Assert.True(((Func<int, bool>)ExpressionUtility.DeserializeLambdaExpression("x => (x > (-3))", typeof(int)).Compile())(-1));
            // The body is the literal alone, so its type is double even though the parameter is
            // int.
            Assert.Equal(typeof(double), ExpressionUtility.DeserializeLambdaExpression("x => -1.5", typeof(int)).Body.Type);
        }

        [Fact]
        public void DeserializeLambdaExpression_RejectsMalformedText()
        {
            Assert.Throws<ArgumentException>(() => ExpressionUtility.DeserializeLambdaExpression("x.Age > 18", typeof(Person)));
            // The text has two parameter names but only one type is given, and this is expected to
            // be rejected.
            Assert.Throws<ArgumentException>(() => ExpressionUtility.DeserializeLambdaExpression("(a, b) => a + b", typeof(int)));
            // Without parentheses around each side of AndAlso, the text is expected to fail with
            // NotImplementedException rather than ArgumentException.
            Assert.Throws<NotImplementedException>(() => ExpressionUtility.DeserializeLambdaExpression("p => p.Age == 1 AndAlso p.Age == 2", typeof(Person)));
        }

        [Fact]
        public void ResolveFields_MapsMembersToTheirFields()
        {
            // An auto-property resolves to its backing field.
            Assert.Equal(new[] { "<Name>k__BackingField" }, ExpressionUtility.ResolveFields<Person>(x => x.Name).Select(x => x.Name));
            Assert.Equal(new[] { "<Age>k__BackingField" }, ExpressionUtility.ResolveFields<Person>(x => x.Age).Select(x => x.Name));
            // An anonymous projection yields one entry per member, in order: a field maps to
            // itself and a property to its backing field.
            Assert.Equal(new[] { "Height", "<Name>k__BackingField" }, ExpressionUtility.ResolveFields<Person>(x => new { x.Height, x.Name }).Select(x => x.Name));
        }

        [Fact]
        public void ResolveFields_RejectsMembersOfAnotherType()
        {
            // Length belongs to string, not Person. ToList enumerates the whole result, so the
            // exception is expected whether the call raises it or enumeration does.
            Assert.Throws<ArgumentException>(() => ExpressionUtility.ResolveFields<Person>(x => new { x.Name.Length }).ToList());
        }
    }
}
