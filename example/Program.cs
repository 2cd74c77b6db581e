/*
 * Runs the library's main features one after another and prints each result: a lambda parsed from
 * text and compiled, a live interface wrapper over an object that does not declare the interface,
 * a value-type snapshot of an interface's properties, a dictionary keyed by delegate signatures,
 * and a type conversion query.
 */
using System;
using System.Collections.Generic;
using Universal.Common.Reflection;
using Universal.Common.Reflection.Emit.Extensions;
using Universal.Common.Reflection.Extensions;

public interface IPerson
{
    string Name { get; set; }
    int Age { get; set; }
}

// Has the members of IPerson without declaring it.
public class Person
{
    public string Name { get; set; }
    public int Age { get; set; }
}

public class Employee : IPerson
{
    public string Name { get; set; }
    public int Age { get; set; }
}

public static class Program
{
    public static void Main()
    {
        // The single typeof argument gives the one parameter its type, and that is why the
        // compiled delegate can be cast to Func<Person, bool>.
        var isAdult = (Func<Person, bool>)ExpressionUtility.DeserializeLambdaExpression("(p) => (p.Age > 17) AndAlso (p.Name != \"\")", typeof(Person)).Compile();
        Console.WriteLine($"Lambda: Ann (20) is an adult: {isAdult(new Person { Name = "Ann", Age = 20 })}");

        var person = new Person { Name = "Ann", Age = 20 };
        // Writes through the wrapper reach the wrapped object, so after setting 21 the line below
        // prints person.Age as 21.
        IPerson wrapped = person.As<IPerson>();
        wrapped.Age = 21;
        Console.WriteLine($"As<IPerson>: {wrapped.Name} is now {person.Age}");

        var employee = new Employee { Name = "Bob", Age = 30 };
        // The values are copied at this call, so the later change to 31 is not seen and the copy
        // still reports 30.
        IPerson copy = employee.AsValueType<IPerson>();
        employee.Age = 31;
        Console.WriteLine($"AsValueType<IPerson>: value type {copy.GetType().IsValueType}, copy keeps age {copy.Age}");

        var delegates = new Dictionary<DelegateKey, Delegate>
        {
            { new DelegateKey("Add", typeof(double), new[] { typeof(double), typeof(double) }), new Func<double, double, double>((a, b) => a + b) }
        };
        // A separately built key finds the entry, so the lookup depends on an equal name, return
        // type and parameter types, not on the same key instance.
        var add = delegates[new DelegateKey("Add", typeof(double), new[] { typeof(double), typeof(double) })];
        Console.WriteLine($"DelegateKey: Add(2, 3) = {add.DynamicInvoke(2.0, 3.0)}");

        Console.WriteLine($"Type query: int casts implicitly to double: {typeof(int).IsImplicitlyCastableTo(typeof(double))}");
    }
}
