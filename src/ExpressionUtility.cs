/*
 * Builds LINQ expression trees from lambda source text, and maps member-selector lambdas to the
 * fields they name. DeserializeLambdaExpression splits the text at "=>" and creates typed
 * parameters from the names on the left. It then cuts the body into tokens tagged with their
 * parenthesis depth. It repeatedly reduces the deepest unresolved group of one or three tokens
 * into an Expression, using local functions that share the parameter list, until one tree remains
 * to wrap in a LambdaExpression. ResolveFields is independent: it reads a single member access or
 * an anonymous-type initializer and returns FieldInfo objects, replacing auto-properties with
 * their backing fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using Universal.Common.Extensions;
using Universal.Common.Reflection.Extensions;

namespace Universal.Common.Reflection
{
    /// <summary>
    /// Holds two unrelated entry points; neither keeps state between calls, because
    /// DeserializeLambdaExpression builds its parameter list afresh on each call.
    /// </summary>
    public static class ExpressionUtility
    {
        /// <summary>
        /// Parses text such as "(x, y) =&gt; (x.A &gt; y.B) AndAlso (x.C == \"z\")" into a
        /// LambdaExpression whose parameters take parameterTypes by position. Tokens must be
        /// separated by spaces or parentheses. Each binary operation must stand alone as its own
        /// group, either inside parentheses or as the whole body, so that it is reduced as exactly
        /// three tokens. The result is the untyped LambdaExpression, so callers cast or compile it
        /// themselves.
        /// </summary>
        public static LambdaExpression DeserializeLambdaExpression(string @string, params Type[] parameterTypes)
        {
            // Shared by every local function below. It is filled from the lambda's parameter names
            // before any body token is resolved, and every parameter and member-path lookup
            // depends on that order.
            var parameterExpressions = new List<ParameterExpression>();

            // Classifies one token, and the order of the checks matters. A token equal to a
            // declared parameter name is Parameter. A dotted token is MemberAccess only when it
            // starts with a declared name plus a dot, so "1.5" falls through to the numeric check.
            // Operator symbols and the words AndAlso and OrElse map to their node types. Quoted
            // text, True, False and anything Double.TryParse accepts are Constant. Any other
            // token, such as "y.A" when only x was declared, throws NotImplementedException.
            ExpressionType ResolveExpressionType(string expressionString)
            {
                if (parameterExpressions.Select(x => x.Name).Contains(expressionString))
                {
                    return ExpressionType.Parameter;
                }
                else if (expressionString.Contains('.'))
                {
                    // With parameter x, "x.Name" matches here but "xy.Name" does not, because the
                    // test requires the name to be followed directly by a dot.
                    if (parameterExpressions.Select(x => x.Name).Any(x => expressionString.StartsWith(x + ".")))
                    {
                        return ExpressionType.MemberAccess;
                    }
                }

                if (expressionString == "AndAlso")
                {
                    return ExpressionType.AndAlso;
                }
                else if (expressionString == "OrElse")
                {
                    return ExpressionType.OrElse;
                }
                else if (expressionString == "==")
                {
                    return ExpressionType.Equal;
                }
                else if (expressionString == "!=")
                {
                    return ExpressionType.NotEqual;
                }
                else if (expressionString == "!")
                {
                    return ExpressionType.Not;
                }
                else if (expressionString == ">=")
                {
                    return ExpressionType.GreaterThanOrEqual;
                }
                else if (expressionString == ">")
                {
                    return ExpressionType.GreaterThan;
                }
                else if (expressionString == "<")
                {
                    return ExpressionType.LessThan;
                }
                else if (expressionString == "<=")
                {
                    return ExpressionType.LessThanOrEqual;
                }
                else if (expressionString == "+")
                {
                    return ExpressionType.Add;
                }
                else if (expressionString == "-")
                {
                    return ExpressionType.Subtract;
                }
                else if (expressionString == "*")
                {
                    return ExpressionType.Multiply;
                }
                else if (expressionString == "/")
                {
                    return ExpressionType.Divide;
                }
                else if (expressionString == "True" || expressionString == "False")
                {
                    return ExpressionType.Constant;
                }
                else if (expressionString.Length >= 2 && expressionString.First() == '"' && expressionString.Last() == '"')
                {
                    return ExpressionType.Constant;
                }
                else if (Double.TryParse(expressionString, out _))
                {
                    return ExpressionType.Constant;
                }

                throw new NotImplementedException($"Cannot resolve {expressionString} to an expression type.");
            }

            // Follows a dotted path such as "x.Name.Length" from the parameter: the text before the
            // first dot names the parameter, and each later part a member of the previous result.
            // Each member is looked up by name: fields first, then properties, then methods.
            Expression ResolveMemberPath(ParameterExpression parameterExpression, string memberPath)
            {
                // Example: "x.Name.Length" with x of a type having a Name string. Skip(1) drops
                // "x" and leaves Name and Length, and Aggregate starts from the parameter to give
                // x.Name, then x.Name.Length. A name that matches no member leaves null as the
                // member, and Expression.MakeMemberAccess then throws.
                return memberPath.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(x => x.Trim()).Aggregate((Expression)parameterExpression, (expression, memberName) => Expression.MakeMemberAccess(expression, expression.Type.GetRuntimeFields().FirstOrDefault(x => x.Name == memberName) ?? (MemberInfo)expression.Type.GetRuntimeProperties().FirstOrDefault(x => x.Name == memberName) ?? expression.Type.GetRuntimeMethods().FirstOrDefault(x => x.Name == memberName)));
            }

            // Builds one binary node from a group of three components: left operand, operator and
            // right operand. An operand that already carries an Expression, such as the result of
            // an inner parenthesised group, is used as it is. Other operands are resolved from
            // their text in two passes: parameters and member paths first, then constants.
            Expression ResolveTernaryExpression(ExpressionComponent lhsExpressionComponent, ExpressionComponent middleExpressionComponent, ExpressionComponent rhsExpressionComponent)
            {
                // Only the middle component's text is read. An unrecognised operator token
                // therefore throws NotImplementedException below, before either operand is
                // resolved.
                var expressionString = middleExpressionComponent.ExpressionString;

                ExpressionType expressionType;
                if (expressionString == "AndAlso")
                {
                    expressionType = ExpressionType.AndAlso;
                }
                else if (expressionString == "OrElse")
                {
                    expressionType = ExpressionType.OrElse;
                }
                else if (expressionString == "==")
                {
                    expressionType = ExpressionType.Equal;
                }
                else if (expressionString == "!=")
                {
                    expressionType = ExpressionType.NotEqual;
                }
                else if (expressionString == "!")
                {
                    expressionType = ExpressionType.Not;
                }
                else if (expressionString == ">=")
                {
                    expressionType = ExpressionType.GreaterThanOrEqual;
                }
                else if (expressionString == ">")
                {
                    expressionType = ExpressionType.GreaterThan;
                }
                else if (expressionString == "<")
                {
                    expressionType = ExpressionType.LessThan;
                }
                else if (expressionString == "<=")
                {
                    expressionType = ExpressionType.LessThanOrEqual;
                }
                else if (expressionString == "+")
                {
                    expressionType = ExpressionType.Add;
                }
                else if (expressionString == "-")
                {
                    expressionType = ExpressionType.Subtract;
                }
                else if (expressionString == "*")
                {
                    expressionType = ExpressionType.Multiply;
                }
                else if (expressionString == "/")
                {
                    expressionType = ExpressionType.Divide;
                }
                else
                {
                    throw new NotImplementedException();
                }

                // First pass. A constant operand is deliberately left null here, so the second
                // pass can read the type of the other side before choosing a numeric type for it.
                if (lhsExpressionComponent.Expression == null)
                {
                    var lhsString = lhsExpressionComponent.ExpressionString;
                    var lhsResolvedExpressionType = ResolveExpressionType(lhsString);
                    if (lhsResolvedExpressionType == ExpressionType.Parameter)
                    {
                        lhsExpressionComponent.Expression = parameterExpressions.Single(x => x.Name == lhsString);
                    }
                    else if (lhsResolvedExpressionType == ExpressionType.MemberAccess)
                    {
                        // The text before the first dot selects the parameter. Single throws if
                        // two parameters share that name, as in "(x, x) => ...".
                        var parameterName = lhsString.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                        var parameterExpression = parameterExpressions.Single(x => x.Name == parameterName);
                        lhsExpressionComponent.Expression = ResolveMemberPath(parameterExpression, lhsString);
                    }
                }
                // Same resolution for the right operand; it does not depend on the left side's
                // type.
                if (rhsExpressionComponent.Expression == null)
                {
                    var rhsString = rhsExpressionComponent.ExpressionString;
                    var rhsResolvedExpressionType = ResolveExpressionType(rhsString);
                    if (rhsResolvedExpressionType == ExpressionType.Parameter)
                    {
                        rhsExpressionComponent.Expression = parameterExpressions.Single(x => x.Name == rhsString);
                    }
                    else if (rhsResolvedExpressionType == ExpressionType.MemberAccess)
                    {
                        var parameterName = rhsString.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                        var parameterExpression = parameterExpressions.Single(x => x.Name == parameterName);
                        rhsExpressionComponent.Expression = ResolveMemberPath(parameterExpression, rhsString);
                    }
                }

                // Constants come second so the opposite side's type is already known. A numeric
                // literal takes a numeric opposite side's type, nullable included: in "x.D > 5"
                // with a double D, the 5 becomes 5.0 (double). With a constant on both sides, or a
                // non-numeric opposite side, it becomes Int32, or Double when it has a dot.
                if (lhsExpressionComponent.Expression == null)
                {
                    var lhsString = lhsExpressionComponent.ExpressionString;
                    var lhsResolvedExpressionType = ResolveExpressionType(lhsString);
                    if (lhsResolvedExpressionType == ExpressionType.Constant)
                    {
                        // The surrounding quotes are removed, so the token "\"Bob\"" becomes the
                        // string Bob. Spaces inside the quotes survive because the tokenizer does
                        // not split quoted text.
                        if (lhsString.Length >= 2 && lhsString.First() == '"' && lhsString.Last() == '"')
                        {
                            lhsExpressionComponent.Expression = Expression.Constant(lhsString.Substring(1, lhsString.Length - 2));
                        }
                        else if (rhsExpressionComponent.Expression != null && lhsString.All(x => "-0123456789.".Contains(x))
                            && Type.GetTypeCode(Nullable.GetUnderlyingType(rhsExpressionComponent.Expression.Type) ?? rhsExpressionComponent.Expression.Type) is >= TypeCode.SByte and <= TypeCode.Decimal)
                        {
                            // Convert.ChangeType parses the text with the invariant culture into
                            // the underlying numeric type. Expression.Constant then gives the
                            // value the opposite side's exact type, nullable included. For
                            // example, "5" against an int? member becomes a constant 5 of type
                            // int?, so Expression.Equal sees operands of matching types.
                            lhsExpressionComponent.Expression = Expression.Constant(Convert.ChangeType(lhsString, Nullable.GetUnderlyingType(rhsExpressionComponent.Expression.Type) ?? rhsExpressionComponent.Expression.Type, CultureInfo.InvariantCulture), rhsExpressionComponent.Expression.Type);
                        }
                        else if (lhsString.All(x => "-0123456789".Contains(x)))
                        {
                            // Parse here is the string extension imported from
                            // Universal.Common.Extensions.
                            lhsExpressionComponent.Expression = Expression.Constant(lhsString.Parse<Int32>());
                        }
                        else if (lhsString.All(x => "-0123456789.".Contains(x)))
                        {
                            lhsExpressionComponent.Expression = Expression.Constant(lhsString.Parse<Double>());
                        }
                        else if (lhsString == "True" || lhsString == "False")
                        {
                            lhsExpressionComponent.Expression = Expression.Constant(lhsString.Parse<bool>());
                        }
                        else
                        {
                            throw new ArgumentException($"{lhsString} cannot be resolved as a constant expression.");
                        }
                    }
                }
                // This pass runs after the left one. A right constant that faces a left constant
                // therefore takes the left's newly chosen numeric type. In "2.5 < 3", the left
                // becomes Double 2.5 and the 3 becomes Double 3.0.
                if (rhsExpressionComponent.Expression == null)
                {
                    var rhsString = rhsExpressionComponent.ExpressionString;
                    var rhsResolvedExpressionType = ResolveExpressionType(rhsString);
                    if (rhsResolvedExpressionType == ExpressionType.Constant)
                    {
                        // String constants are kept as strings whatever the other side is, so
                        // comparing a numeric member with "\"5\"" reaches Expression.Equal with
                        // mismatched types.
                        if (rhsString.Length >= 2 && rhsString.First() == '"' && rhsString.Last() == '"')
                        {
                            rhsExpressionComponent.Expression = Expression.Constant(rhsString.Substring(1, rhsString.Length - 2));
                        }
                        else if (lhsExpressionComponent.Expression != null && rhsString.All(x => "-0123456789.".Contains(x))
                            && Type.GetTypeCode(Nullable.GetUnderlyingType(lhsExpressionComponent.Expression.Type) ?? lhsExpressionComponent.Expression.Type) is >= TypeCode.SByte and <= TypeCode.Decimal)
                        {
                            rhsExpressionComponent.Expression = Expression.Constant(Convert.ChangeType(rhsString, Nullable.GetUnderlyingType(lhsExpressionComponent.Expression.Type) ?? lhsExpressionComponent.Expression.Type, CultureInfo.InvariantCulture), lhsExpressionComponent.Expression.Type);
                        }
                        else if (rhsString.All(x => "-0123456789".Contains(x)))
                        {
                            rhsExpressionComponent.Expression = Expression.Constant(rhsString.Parse<Int32>());
                        }
                        else if (rhsString.All(x => "-0123456789.".Contains(x)))
                        {
                            rhsExpressionComponent.Expression = Expression.Constant(rhsString.Parse<Double>());
                        }
                        else if (rhsString == "True" || rhsString == "False")
                        {
                            rhsExpressionComponent.Expression = Expression.Constant(rhsString.Parse<bool>());
                        }
                        else
                        {
                            throw new ArgumentException($"{rhsString} cannot be resolved as a constant expression.");
                        }
                    }
                }

                // Reached when an operand token is itself an operator such as "+", because neither
                // pass assigns an Expression to an operator token.
                if (lhsExpressionComponent.Expression == null || rhsExpressionComponent.Expression == null)
                {
                    throw new NotImplementedException();
                }

                // The Expression factory methods check the operand types and throw
                // InvalidOperationException when no operator fits. Examples are AndAlso over
                // non-boolean operands, or comparing an int member with a string literal.
                if (expressionType == ExpressionType.AndAlso)
                {
                    return Expression.AndAlso(lhsExpressionComponent.Expression, rhsExpressionComponent.Expression);
                }
                else if (expressionType == ExpressionType.OrElse)
                {
                    return Expression.OrElse(lhsExpressionComponent.Expression, rhsExpressionComponent.Expression);
                }
                else if (expressionType == ExpressionType.Equal)
                {
                    return Expression.Equal(lhsExpressionComponent.Expression, rhsExpressionComponent.Expression);
                }
                else if (expressionType == ExpressionType.NotEqual)
                {
                    return Expression.NotEqual(lhsExpressionComponent.Expression, rhsExpressionComponent.Expression);
                }
                else if (expressionType == ExpressionType.GreaterThan)
                {
                    return Expression.GreaterThan(lhsExpressionComponent.Expression, rhsExpressionComponent.Expression);
                }
                else if (expressionType == ExpressionType.GreaterThanOrEqual)
                {
                    return Expression.GreaterThanOrEqual(lhsExpressionComponent.Expression, rhsExpressionComponent.Expression);
                }
                else if (expressionType == ExpressionType.LessThan)
                {
                    return Expression.LessThan(lhsExpressionComponent.Expression, rhsExpressionComponent.Expression);
                }
                else if (expressionType == ExpressionType.LessThanOrEqual)
                {
                    return Expression.LessThanOrEqual(lhsExpressionComponent.Expression, rhsExpressionComponent.Expression);
                }
                else if (expressionType == ExpressionType.Add)
                {
                    return Expression.Add(lhsExpressionComponent.Expression, rhsExpressionComponent.Expression);
                }
                else if (expressionType == ExpressionType.Subtract)
                {
                    return Expression.Subtract(lhsExpressionComponent.Expression, rhsExpressionComponent.Expression);
                }
                else if (expressionType == ExpressionType.Multiply)
                {
                    return Expression.Multiply(lhsExpressionComponent.Expression, rhsExpressionComponent.Expression);
                }
                else if (expressionType == ExpressionType.Divide)
                {
                    return Expression.Divide(lhsExpressionComponent.Expression, rhsExpressionComponent.Expression);
                }

                // The only operator that reaches this point is Not, which maps from "!" above but
                // has no two-operand node here.
                throw new NotImplementedException($"The expression {expressionType} is not currently supported.");
            }

            // Resolves a group that holds a single token: a parameter, a constant or a member
            // access. Numeric literals may carry a minus sign, as on the binary path.
            Expression ResolveUnaryExpression(ExpressionComponent expressionComponent)
            {
                // A lone token has no opposite side, so a numeric literal here is always Int32 or
                // Double. For example, "x => 42" produces a body of type Int32.
                var expressionString = expressionComponent.ExpressionString;
                var expressionType = ResolveExpressionType(expressionString);
                if (expressionType == ExpressionType.Parameter)
                {
                    // Single throws if the lambda declared two parameters with this name.
                    return parameterExpressions.Single(x => x.Name == expressionComponent.ExpressionString);
                }
                else if (expressionType == ExpressionType.Constant)
                {
                    // The branches are checked in this order: quoted string, digits with minus,
                    // digits with dot, then True or False. The first match decides the constant's
                    // type.
                    if (expressionComponent.ExpressionString.Length >= 2 && expressionComponent.ExpressionString.First() == '"' && expressionComponent.ExpressionString.Last() == '"')
                    {
                        return Expression.Constant(expressionComponent.ExpressionString.Substring(1, expressionComponent.ExpressionString.Length - 2));
                    }
                    else if (expressionComponent.ExpressionString.All(x => "-0123456789".Contains(x)))
                    {
                        return Expression.Constant(expressionComponent.ExpressionString.Parse<Int32>());
                    }
                    else if (expressionComponent.ExpressionString.All(x => "-0123456789.".Contains(x)))
                    {
                        return Expression.Constant(expressionComponent.ExpressionString.Parse<Double>());
                    }
                    else if (expressionComponent.ExpressionString == "True" || expressionComponent.ExpressionString == "False")
                    {
                        return Expression.Constant(expressionComponent.ExpressionString.Parse<bool>());
                    }
                    // Reached by a token that Double.TryParse accepts but the digit checks reject,
                    // such as "1e3".
                    throw new ArgumentException($"{expressionComponent.ExpressionString} cannot be resolved as a {expressionType} expression.");
                }
                else if (expressionType == ExpressionType.MemberAccess)
                {
                    // The same parameter-then-path resolution as in the binary case, applied to a
                    // group holding a single dotted token.
                    var parameterName = expressionComponent.ExpressionString.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                    var parameterExpression = parameterExpressions.Single(x => x.Name == parameterName);
                    return ResolveMemberPath(parameterExpression, expressionComponent.ExpressionString);
                }

                // Reached when the lone token is an operator, as in a body of just "+".
                throw new NotImplementedException();
            }

            // Empty entries are removed before the length check. A text containing a second "=>"
            // gives three parts and is rejected below. "() => True" splits into "() " and " True".
            var parts = @string.Split(new[] { "=>" }, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 2)//if the string contains a lambda operator
            {
                // Parentheses are trimmed only at the two ends, then names are split on commas.
                // "(a, b)" gives a and b, "x" gives x, and "()" gives no names, which then
                // requires an empty parameterTypes.
                var unparenthesisedParameters = parts[0].Trim().TrimStart('(').TrimEnd(')').Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
                if (unparenthesisedParameters.Length != parameterTypes.Length)
                {
                    throw new ArgumentException("The parameter types must be specified for all lambda variables.");
                }
                // Names and types are paired by position: the first name gets parameterTypes[0],
                // the second parameterTypes[1], and so on.
                for (var i = 0; i < unparenthesisedParameters.Length; i++)
                {
                    var parameterType = parameterTypes[i];
                    var parameterName = unparenthesisedParameters[i];
                    var parameterExpression = Expression.Parameter(parameterType, parameterName);
                    parameterExpressions.Add(parameterExpression);
                }

                var expressionString = parts[1].Trim();
                // Level counts the open parentheses at the moment a token ends. For "(x.Age > 5)
                // AndAlso (x.Name == \"Bob\")", the tokens x.Age, > and 5 get level 1, AndAlso
                // gets level 0, and x.Name, == and "Bob" get level 1 again.
                var level = 0;
                var expressionComponents = new List<ExpressionComponent>();
                var sb = new StringBuilder();
                var quoted = false;
                for (int i = 0; i <= expressionString.Length - 1; i++)
                {
                    var c = expressionString[i];
                    // The flag toggles before the checks below, so both quote characters are kept.
                    // The opening one is appended in the quoted branch, and the closing one
                    // through the final else. The token keeps its quotes, which constant detection
                    // looks for.
                    if (c == '"')
                    {
                        quoted = !quoted;
                    }
                    // An opening parenthesis does not end a token. A name written directly before
                    // "(" stays in the buffer and is only emitted by a later space or ")", at the
                    // deeper level. Inside a quoted string every character is kept.
                    if (quoted)
                    {
                        sb.Append(c);
                    }
                    else if (c == '(')
                    {
                        level += 1;
                    }
                    else if (c == ')')
                    {
                        // The pending token is emitted before the depth drops, so it gets the
                        // inner level. In "(x.A > 5)", the 5 is tagged with level 1, not 0.
                        if (sb.Length > 0)
                        {
                            var s = sb.ToString().Trim();
                            sb.Clear();
                            expressionComponents.Add(new ExpressionComponent
                            {
                                Level = level,
                                ExpressionString = s
                            });
                        }
                        level -= 1;
                    }
                    else if (c == ' ')
                    {
                        // Repeated spaces produce no empty tokens, because a token is emitted only
                        // when the buffer holds characters.
                        if (sb.Length > 0)
                        {
                            var s = sb.ToString().Trim();
                            sb.Clear();
                            expressionComponents.Add(new ExpressionComponent
                            {
                                Level = level,
                                ExpressionString = s
                            });
                        }
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }
                // The last token has no trailing space or ")" to end it, so it is emitted here at
                // the final level. That level is 0 for a body such as "x.A > 5" written without
                // parentheses.
                if (sb.Length > 0)
                {
                    var s = sb.ToString().Trim();
                    sb.Clear();
                    expressionComponents.Add(new ExpressionComponent
                    {
                        Level = level,
                        ExpressionString = s
                    });
                }

                // Each pass removes at least one unresolved component and inserts a resolved one,
                // so the loop ends once every token has been folded into a tree. With the tokens
                // above, the first pass turns x.Age > 5 into E1 at level 0. The second turns
                // x.Name == "Bob" into E2 at level 0. The third reduces E1 AndAlso E2 to one
                // component at level -1.
                while (expressionComponents.Any(x => x.Expression == null))
                {
                    // Taking the deepest unresolved level first ensures inner parentheses are
                    // built before the group that contains them.
                    var maximumLevel = expressionComponents.Where(x => x.Expression == null).Max(x => x.Level);
                    var recent = expressionComponents.Find(x => x.Expression == null && x.Level == maximumLevel);
                    var indexOfRecent = expressionComponents.IndexOf(recent);
                    var newRange = new List<ExpressionComponent>();
                    newRange.Add(recent);
                    // The run extends forward and then backward over neighbours at the same level,
                    // resolved ones included. This is how an inner group's result joins its outer
                    // group: E1 and E2 join AndAlso at level 0. A run stops only at a change of
                    // level.
                    for (int i = indexOfRecent + 1; i < expressionComponents.Count && expressionComponents[i].Level == maximumLevel; i++)
                    {
                        newRange.Add(expressionComponents[i]);
                    }
                    for (int i = indexOfRecent - 1; i >= 0 && expressionComponents[i].Level == maximumLevel; i--)
                    {
                        newRange.Insert(0, expressionComponents[i]);
                    }
                    // The run's start is looked up after the backward extension, because the first
                    // unresolved component need not open the run. AndAlso sits after E1, so the
                    // run starts at E1.
                    var index = expressionComponents.IndexOf(newRange.First());
                    // Only runs of one or three components are accepted. "x.A > 1 AndAlso x.B < 2"
                    // without parentheses forms one run of seven at level 0 and throws below.
                    if (newRange.Count == 3)
                    {
                        var exp = ResolveTernaryExpression(newRange[0], newRange[1], newRange[2]);
                        expressionComponents.RemoveRange(index, 3);
                        // The replacement sits one level shallower, so a later pass treats it as
                        // an operand of the enclosing group. Its text is the group's tokens joined
                        // by spaces.
                        expressionComponents.Insert(index, new ExpressionComponent
                        {
                            Level = maximumLevel - 1,
                            ExpressionString = string.Join(" ", newRange.Select(x => x.ExpressionString)),
                            Expression = exp
                        });
                    }
                    else if (newRange.Count == 1)
                    {
                        var exp = ResolveUnaryExpression(newRange[0]);
                        expressionComponents.RemoveAt(index);
                        expressionComponents.Insert(index, new ExpressionComponent
                        {
                            Level = maximumLevel - 1,
                            ExpressionString = newRange.First().ExpressionString,
                            Expression = exp
                        });
                    }
                    else
                    {
                        throw new NotImplementedException($"Cannot resolve the following set of expressions:\n{string.Join("\n", newRange.Select(x => x.ExpressionString))}");
                    }
                }

                // Every component is resolved once the loop exits. The lambda's return type is the
                // body's type, for example bool for a comparison or Int32 for "x => 42".
                return Expression.Lambda(expressionComponents.Single().Expression, parameterExpressions.ToArray());
            }
            else
            {
                throw new ArgumentException("The expression must be a lambda containing a lambda operator.");
            }
        }

        /// <summary>
        /// One token or reduced group. Level is the parenthesis depth at which it ended, or one
        /// less than the group it replaced. ExpressionString is the token text, or the joined text
        /// of a reduced group. Expression stays null until resolution, and the reduction loop runs
        /// while any component still has a null Expression.
        /// </summary>
        internal class ExpressionComponent
        {
            public int Level { get; set; }
            public string ExpressionString { get; set; }
            public Expression Expression { get; set; }
        }

        /// <summary>
        /// Maps a selector over T to the fields it names. "p =&gt; p.Age" returns the field Age,
        /// or, for an auto-property, its backing field "&lt;Age&gt;k__BackingField". "p =&gt; new {
        /// p.Name, p.Age }" returns one field per initializer in argument order. Other shapes throw
        /// ArgumentException, and a property without such a backing field throws.
        /// </summary>
        public static IEnumerable<FieldInfo> ResolveFields<T>(Expression<Func<T, object>> expression)
        {
            if (expression.Parameters.Count == 1)
            {
                // The single lambda parameter gives the type whose instance fields are searched
                // for backing fields.
                var modelParameter = expression.Parameters[0];
                // Because the result type is object, a value-type member arrives wrapped in a
                // Convert node, which is unwrapped to reach the MemberAccess.
                var body = expression.Body.NodeType == ExpressionType.Convert ? ((UnaryExpression)expression.Body).Operand : expression.Body;
                // Example: for "p => p.Age" with an int Age, the Convert wrapper has been removed
                // above, so this branch sees the member access directly.
                if (body.NodeType == ExpressionType.MemberAccess)
                {
                    var memberExpression = (MemberExpression)body;
                    // Member is a runtime subclass of FieldInfo or PropertyInfo, so the test uses
                    // IsAssignableFrom rather than comparing types for equality.
                    if (typeof(FieldInfo).IsAssignableFrom(memberExpression.Member.GetType()))
                    {
                        var fieldInfo = (FieldInfo)memberExpression.Member;
                        return new[] { fieldInfo };
                    }
                    else if (typeof(PropertyInfo).IsAssignableFrom(memberExpression.Member.GetType()))
                    {
                        var propertyInfo = (PropertyInfo)memberExpression.Member;
                        // Instance fields of the parameter's type, public and non-public, are
                        // searched for the auto-property naming pattern. A property with a
                        // hand-written getter has no such field and gets the
                        // InvalidOperationException below.
                        var backingFieldInfo = modelParameter.Type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SingleOrDefault(x => x.Name == $"<{propertyInfo.Name}>k__BackingField");
                        if (backingFieldInfo != null)
                        {
                            return new[] { backingFieldInfo };
                        }
                        else
                        {
                            throw new InvalidOperationException($"No generated backing field found for property {propertyInfo.Name}.");
                        }
                    }
                    else
                    {
                        throw new ArgumentException("The provided expression must represent access of a field or property.");
                    }

                }
                else if (expression.Body.NodeType == ExpressionType.New)
                {
                    if (expression.Body.Type.IsAnonymous())
                    {
                        var objectInitializeExpression = (NewExpression)expression.Body;
                        var fields = new List<FieldInfo>();
                        foreach (var argumentExpression in objectInitializeExpression.Arguments)
                        {
                            if (argumentExpression.NodeType == ExpressionType.MemberAccess)
                            {
                                var memberExpression = (MemberExpression)argumentExpression;
                                // The declaring type must be T itself. A member inherited from a
                                // base class of T, or a nested path such as p.Address.City, has
                                // another declaring type and is rejected.
                                if (memberExpression.Member.DeclaringType != typeof(T))
                                {
                                    throw new ArgumentException("The member access initializers must be from the given object type.");
                                }
                                else
                                {
                                    if (typeof(FieldInfo).IsAssignableFrom(memberExpression.Member.GetType()))
                                    {
                                        var fieldInfo = (FieldInfo)memberExpression.Member;
                                        fields.Add(fieldInfo);
                                    }
                                    else if (typeof(PropertyInfo).IsAssignableFrom(memberExpression.Member.GetType()))
                                    {
                                        var propertyInfo = (PropertyInfo)memberExpression.Member;
                                        // Uses the same backing-field lookup as the single-member
                                        // case. Here a missing field throws ArgumentException
                                        // rather than InvalidOperationException.
                                        var backingFieldInfo = modelParameter.Type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SingleOrDefault(x => x.Name == $"<{propertyInfo.Name}>k__BackingField");
                                        if (backingFieldInfo != null)
                                        {
                                            fields.Add(backingFieldInfo);
                                        }
                                        else
                                        {
                                            throw new ArgumentException($"No backing field found for property {propertyInfo.Name}.");
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Raised for initializers that are not plain member reads, such as
                                // "Total = p.A + p.B" or a constant value.
                                throw new ArgumentException("Initializers must contain only field or properties from the original object using a member access expression.");
                            }
                        }
                        // Holds the fields in initializer order. A duplicate member listed under
                        // two names appears twice.
                        return fields;
                    }
                    else
                    {
                        // Raised for construction of a named type, such as "p => new Person()",
                        // even when the arguments are member reads.
                        throw new ArgumentException("The provided expression must represent member access or new object construction for an anonymous type.");
                    }
                }
                else
                {
                    // Raised for any other body shape, such as a method call like "p =>
                    // p.ToString()".
                    throw new ArgumentException("The provided expression must represent member access or new object construction for an anonymous type.");
                }
            }
            else
            {
                throw new ArgumentException("The provided expression must have one argument.");
            }
        }
    }
}
