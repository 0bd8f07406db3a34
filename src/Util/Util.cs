/*
 * Helpers for a compiler that works with LINQ expression trees and reflection types. They print an
 * expression tree as indented, parenthesised text and build Func or Action delegate types from a
 * return type and parameter types. They also collect, compare and bind generic type parameters so
 * that a generic method can be closed from concrete argument types, and format type names through
 * ViperServices.TypeRenamer. The BuildString overloads call each other recursively and pass a
 * growing indent string down the tree. BuildConcreteMethod depends on ContainsGenericParameters
 * and ResolveTypeArgs, and MakeFuncType depends on the two arg-count lookups.
 */
using System;
using System.Text;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Generic;
using System.Linq.Expressions;

using Autodesk.Sequences;
using ViperEngine.Resources;

namespace ViperEngine.Util
{
    public static class Util
    {
        /// <summary>
        /// Shared counter used only by BuildMethodInfo to number the names of the dynamic methods
        /// it creates.
        /// </summary>
        private static int _methodCount;

        public static string ExprToString(Expression expr)
        {
            // Typing the argument as dynamic makes the call below bind at run time to the most
            // specific BuildString overload. Node types with no overload of their own fall back to
            // the Expression overload.
            dynamic e = expr;
            var sb = new StringBuilder();
            return BuildString(e, sb).ToString();
        }

        /// <summary>
        /// Routes a node to its typed overload by runtime type. Any other node kind, for example a
        /// field access or a new-object expression, throws with Resource.UnhandledExpression.
        /// </summary>
        public static StringBuilder BuildString(Expression expr, StringBuilder sb, string indent = "")
        {
            // Based on the type of expression deseralize appropriately
            if (expr is UnaryExpression)
                BuildString((UnaryExpression)expr, sb, indent);
            else if (expr is BinaryExpression)
                BuildString((BinaryExpression)expr, sb, indent);
            else if (expr is MethodCallExpression)
                BuildString((MethodCallExpression)expr, sb, indent);
            else if (expr is LambdaExpression)
                BuildString((LambdaExpression)expr, sb, indent);
            else if (expr is ParameterExpression)
                BuildString((ParameterExpression)expr, sb, indent);
            else if (expr is ConstantExpression)
                BuildString((ConstantExpression)expr, sb, indent);
            else if (expr is BlockExpression)
                BuildString((BlockExpression)expr, sb, indent);
            else if (expr is ConditionalExpression)
                BuildString((ConditionalExpression)expr, sb, indent);
            else
                throw new Exception(string.Format(Resource.UnhandledExpression, expr));

            return sb;
        }

        /// <summary>
        /// Prints the node type name, then the operand on a new line indented two more spaces.
        /// Because indent is a local string, the extra spaces apply only to this node's children.
        /// </summary>
        public static StringBuilder BuildString(UnaryExpression expr, StringBuilder sb, string indent = "")
        {
            sb.Append("(").Append(Enum.GetName(typeof(ExpressionType), expr.NodeType));
            indent += "  ";
            sb.AppendLine().Append(indent);
            BuildString(expr.Operand, sb, indent);
            return sb.Append(")");
        }

        /// <summary>
        /// Prints "(conditional" followed by the test, the true branch and the false branch, each
        /// on its own line at the deeper indent.
        /// </summary>
        public static StringBuilder BuildString(ConditionalExpression expr, StringBuilder sb, string indent = "")
        {
            sb.Append("(conditional");
            indent += "  ";
            sb.AppendLine().Append(indent);
            BuildString(expr.Test, sb, indent);
            sb.AppendLine().Append(indent);
            BuildString(expr.IfTrue, sb, indent);
            sb.AppendLine().Append(indent);
            BuildString(expr.IfFalse, sb, indent);
            return sb.Append(")");
        }

        /// <summary>
        /// For a + b at indent "" this gives "(Add", a newline, "  a", a newline, "  b)".
        /// </summary>
        public static StringBuilder BuildString(BinaryExpression expr, StringBuilder sb, string indent = "")
        {
            sb.Append("(").Append(Enum.GetName(typeof(ExpressionType), expr.NodeType));
            indent += "  ";
            sb.AppendLine().Append(indent);
            BuildString(expr.Left, sb, indent);
            sb.AppendLine().Append(indent);
            BuildString(expr.Right, sb, indent);
            return sb.Append(")");
        }

        /// <summary>
        /// Only the method name is printed, not the instance it is called on. A call with no
        /// arguments prints as "(Name)" on one line.
        /// </summary>
        public static StringBuilder BuildString(MethodCallExpression expr, StringBuilder sb, string indent = "")
        {
            sb.Append("(");
            sb.Append(expr.Method.Name);
            indent += "  ";
            if (expr.Arguments.Count > 0)
            {
                BuildStringOnLines(expr.Arguments, sb.AppendLine().Append(indent), indent);
            }
            return sb.Append(")");
        }

        /// <summary>
        /// Each parameter prints as name:type using the type's ToString. For x of type int, the
        /// args line reads "(args x:System.Int32)".
        /// </summary>
        public static StringBuilder BuildString(LambdaExpression expr, StringBuilder sb, string indent = "")
        {
            sb.Append("(lambda").AppendLine();
            indent += "  ";
            sb.Append(indent);
            var paramString = string.Join(" ", expr.Parameters.Select(p => p.Name + ":" + p.Type));
            sb.AppendLine("(args " + paramString + ")").Append(indent);
            BuildString(expr.Body, sb, indent);
            return sb.Append(")");
        }

        /// <summary>
        /// Only the name is printed. An unnamed parameter adds nothing, because StringBuilder
        /// appends nothing for a null string.
        /// </summary>
        public static StringBuilder BuildString(ParameterExpression expr, StringBuilder sb, string indent = "")
        {
            return sb.Append(expr.Name);
        }

        public static StringBuilder BuildString(ConstantExpression expr, StringBuilder sb, string indent = "")
        {
            // Append(object) writes the value's ToString, and a null constant adds nothing.
            return sb.Append(expr.Value);
        }

        /// <summary>
        /// Writes a newline and the indent before every expression except the first. The caller
        /// must already have placed the cursor at the indent for the first one.
        /// </summary>
        public static StringBuilder BuildStringOnLines(
            IEnumerable<Expression> expressions, StringBuilder sb, string indent = "")
        {
            bool first = true;

            foreach (var expr in expressions)
            {
                if (first)
                    first = false;
                else
                    sb.AppendLine().Append(indent);
                BuildString(expr, sb, indent);
            }

            return sb;
        }

        public static StringBuilder BuildString(BlockExpression expr, StringBuilder sb, string indent = "")
        {
            sb.AppendLine("(do");
            indent += "  ";
            // The variables line is written only when the block declares at least one variable.
            if (expr.Variables.Count > 0)
            {
                sb.Append(indent).Append("(variables");
                foreach (var v in expr.Variables)
                    sb.Append(" ")
                      .Append(v.Name);
                sb.AppendLine(")");
            }
            sb.Append(indent);
            BuildStringOnLines(expr.Expressions, sb, indent);
            return sb.Append(")");
        }

        /// <summary>
        /// count is the number of parameters, excluding the return type. The result is the open
        /// Func definition with count + 1 type slots, so 2 gives Func&lt;,,&gt;.
        /// </summary>
        public static Type GetFuncTypeFromArgCount(int count)
        {
            switch (count)
            {
                case 0: return typeof(Func<>);
                case 1: return typeof(Func<,>);
                case 2: return typeof(Func<,,>);
                case 3: return typeof(Func<,,,>);
                case 4: return typeof(Func<,,,,>);
                case 5: return typeof(Func<,,,,,>);
                case 6: return typeof(Func<,,,,,,>);
                case 7: return typeof(Func<,,,,,,,>);
                case 8: return typeof(Func<,,,,,,,,>);
                case 9: return typeof(Func<,,,,,,,,,>);
                case 10: return typeof(Func<,,,,,,,,,,>);
                case 11: return typeof(Func<,,,,,,,,,,,>);
                case 12: return typeof(Func<,,,,,,,,,,,,>);
                case 13: return typeof(Func<,,,,,,,,,,,,,>);
                case 14: return typeof(Func<,,,,,,,,,,,,,,>);
                case 15: return typeof(Func<,,,,,,,,,,,,,,,>);
                case 16: return typeof(Func<,,,,,,,,,,,,,,,,>);
                // Func has at most 16 parameters, so larger counts cannot be represented.
                default: throw new Exception(Resource.TooManyArgumentsToComputeFunctionType);
            }
        }

        public static Type GetActionTypeFromArgCount(int count)
        {
            switch (count)
            {
                // Zero parameters maps to the non-generic Action, on which MakeGenericType cannot
                // be called; MakeFuncType handles that case itself.
                case 0: return typeof(Action);
                case 1: return typeof(Action<>);
                case 2: return typeof(Action<,>);
                case 3: return typeof(Action<,,>);
                case 4: return typeof(Action<,,,>);
                case 5: return typeof(Action<,,,,>);
                case 6: return typeof(Action<,,,,,>);
                case 7: return typeof(Action<,,,,,,>);
                case 8: return typeof(Action<,,,,,,,>);
                case 9: return typeof(Action<,,,,,,,,>);
                case 10: return typeof(Action<,,,,,,,,,>);
                case 11: return typeof(Action<,,,,,,,,,,>);
                case 12: return typeof(Action<,,,,,,,,,,,>);
                case 13: return typeof(Action<,,,,,,,,,,,,>);
                case 14: return typeof(Action<,,,,,,,,,,,,,>);
                case 15: return typeof(Action<,,,,,,,,,,,,,,>);
                case 16: return typeof(Action<,,,,,,,,,,,,,,,>);
                default: throw new Exception(Resource.TooManyArgumentsToComputeActionType);
            }
        }

        public static Type MakeFuncType(Type returnType, params Type[] paramTypes)
        {
            return MakeFuncType(returnType, paramTypes.AsEnumerable());
        }

        /// <summary>
        /// Example: return type bool with parameter types int and string gives
        /// Func&lt;int,string,bool&gt;. A void return with the same parameters gives
        /// Action&lt;int,string&gt;.
        /// </summary>
        public static Type MakeFuncType(Type returnType, IEnumerable<Type> paramTypes)
        {
            var args = paramTypes.ToList();
            if (returnType == typeof(void))
                return args.Count == 0 ? typeof(Action) : GetActionTypeFromArgCount(args.Count)
                          .MakeGenericType(args.ToArray());
            // The return type goes last in Func's type arguments, so the parameter count is
            // args.Count - 1 once it is added.
            args.Add(returnType);
            return GetFuncTypeFromArgCount(args.Count - 1)
                .MakeGenericType(args.ToArray());
        }

        public static Type MethodInfoToFuncType(this MethodInfo mi)
        {
            return MakeFuncType(mi.ReturnType, mi.GetParameters().Select(p => p.ParameterType));
        }

        /// <summary>
        /// Returns mi unchanged for an unmapped node. Otherwise it builds a signature that wraps
        /// the return type and every mapped parameter in IArray&lt;&gt;. For example, f(int, float)
        /// with mask [true, false] becomes IArray&lt;R&gt;(IArray&lt;int&gt;, float). The mask is
        /// indexed against mi's parameters, so it must not be longer than the parameter list.
        /// </summary>
        public static MethodInfo GetNodesMethodInfoWithMapping(this MethodInfo mi, ViperNode node)
        {
            if (!node.IsMapped)
                return mi;
            var returnType = typeof(IArray<>).MakeGenericType(mi.ReturnType);
            var paramTypes = new List<Type>();
            var isMapped = node.GetWhichArgumentsAreMapped();
            for (int i = 0; i < isMapped.Length; i++)
            {
                if (isMapped[i])
                    paramTypes.Add(
                        typeof(IArray<>)
                        .MakeGenericType(mi.GetParameters()[i].ParameterType));
                else
                    paramTypes.Add(mi.GetParameters()[i].ParameterType);
            }
            return BuildMethodInfo(returnType, paramTypes.ToArray());
        }

        /// <summary>
        /// Creates a DynamicMethod with no body, used here as a holder for a signature. Its name is
        /// "anon" followed by the counter's value before the increment.
        /// </summary>
        public static MethodInfo BuildMethodInfo(Type returnType, Type[] paramTypes)
        {
            return new DynamicMethod("anon" + _methodCount++, returnType, paramTypes);
        }

        /// <summary>
        /// Walks type arguments recursively and records each generic parameter under its name. Two
        /// parameters with the same name keep the first one seen. Types with no generic arguments,
        /// such as arrays or plain classes, end the recursion.
        /// </summary>
        public static void GatherGenericParameters(Type t, Dictionary<string, Type> genericTypeParameters)
        {
            if (t.IsGenericParameter)
            {
                // Add type if we haven't seen it
                if (!genericTypeParameters.ContainsKey(t.Name))
                    genericTypeParameters.Add(t.Name, t);
            }
            else
            {
                foreach (var pt in t.GetGenericArguments())
                    GatherGenericParameters(pt, genericTypeParameters);
            }
        }

        /// <summary>
        /// Collects from the return type first, then from each parameter type, in one dictionary,
        /// so a parameter that appears in several places is returned once.
        /// </summary>
        public static IEnumerable<Type> GetGenericParameters(this Type returnType, IEnumerable<Type> paramTypes)
        {
            var genericTypeParameters = new Dictionary<string, Type>();
            GatherGenericParameters(returnType, genericTypeParameters);
            foreach (var t in paramTypes)
                GatherGenericParameters(t, genericTypeParameters);
            return genericTypeParameters.Values;
        }

        public static IEnumerable<Type> GetGenericParameters(this Type t)
        {
            return GetGenericParameters(t, new Type[0]);
        }

        public static IEnumerable<Type> GetGenericParameters(this MethodInfo mi)
        {
            return GetGenericParameters(mi.ReturnType, mi.GetParameters().Select(p => p.ParameterType));
        }

        public static bool ContainsGenericParameters(Type t)
        {
            return GetGenericParameters(t).Any();
        }

        public static bool ContainsGenericParameters(MethodInfo mi)
        {
            // mi.ContainsGenericParameters covers open method definitions. The per-type checks
            // also catch generic parameters nested inside the return or parameter types.
            if (mi.ContainsGenericParameters || ContainsGenericParameters(mi.ReturnType))
                return true;
            return mi.GetParameters().Any(p => ContainsGenericParameters(p.ParameterType));
        }

        public static readonly string GenericTypeStart = "[";
        public static readonly string GenericTypeEnd = "]";

        /// <summary>
        /// Generic parameters are shown as the renamer's form of "any"; the property calls the
        /// renamer again on every read.
        /// </summary>
        public static string GenericTypeString { get { return ViperServices.TypeRenamer.Rename("any"); } }

        public static string TypeString(this Type type)
        {
            // A top-level generic parameter is shown as the "any" name instead of its own name.
            if (type.IsGenericParameter)
                return GenericTypeString;
            return TypeStringBase(type);
        }

        public static string TypeStringDisplay(this Type type)
        {
            if (type.IsGenericParameter)
                return GenericTypeString;
            return TypeStringDisplayHelper(type);
        }

        /// <summary>
        /// Formats type arguments recursively through this helper, so a generic parameter nested
        /// inside another type is printed by TypeStringBase under its own name, not as "any". Any
        /// type whose raw name starts with "Func" has its last argument shown after "-&gt;". For
        /// example, Func&lt;A,B,C&gt; prints as the base name followed by "[A,B-&gt;C]", with each
        /// part in renamed form.
        /// </summary>
        private static string TypeStringDisplayHelper(Type type)
        {
            var s = TypeStringBase(type);

            if (type.IsGenericType)
            {
                var typeArgs = type.GetGenericArguments().Select(t => TypeStringDisplayHelper(t)).ToList();
                if (type.Name.StartsWith("Func"))
                {
                    var returnType = typeArgs.Last();
                    typeArgs.RemoveAt(typeArgs.Count - 1);
                    s += GenericTypeStart + string.Join(",", typeArgs) + "->" + returnType + GenericTypeEnd;
                }
                else
                {
                    s += GenericTypeStart + string.Join(",", typeArgs) + GenericTypeEnd;
                }
                return s;
            }

            return s;

        }

        private static string TypeStringBase(Type type)
        {
            // We make the simplifying assumption that none of our type
            // parameters are generics. This may not always be true.
            var n = type.Name;
            // Renaming happens before trimming, so the renamer sees the raw name, including any
            // "+" prefix or "`" arity suffix.
            n = ViperServices.TypeRenamer.Rename(n);

            // Drops everything up to and including the last '+'.
            int idx = n.LastIndexOf('+');
            if (idx >= 0)
                n = n.Substring(idx+1);

            // Cuts at the backtick, so a generic name such as "Func`3" becomes "Func".
            idx = n.IndexOf('`');
            if (idx >= 0)
                n = n.Substring(0, idx);
            return n;
        }

        // Attempts to resolve the type arguments in the source type definition to generic
        // type parameters. There are two invariants in this method. First, if t1 or t2 are
        // both constants, they must agree about the variables, else this method fails.
        // Second, if src == dest, both with respect to the resolved variable definitions,
        // this function succeeds. The resolved preconditions describe under what conditions
        // the two types are compatible.
        public static void ResolveTypeArgs(Type src, Type dest, Dictionary<string, Type> r)
        {
            // If we've reached a generic type parameter add it to the
            // resolution, else verify it resolves appropriately
            if (src.IsGenericParameter)
            {
                // Types are compared only by Name, so two same-named types from different
                // namespaces count as a match. For src IArray<T> with dest IArray<int>, T is first
                // bound to Int32; a later T against float throws.
                if (r.ContainsKey(src.Name))
                {
                    if (dest.Name != r[src.Name].Name)
                        throw new Exception(string.Format(Resource.TypeVariableAlreadyResolved, src, dest, r[src.Name]));
                }
                else
                    r.Add(src.Name, dest);
            }
            else
            {
                // If the type is generic, then its concrete type parameters
                // must successfully resolve, else we have a problem
                if (src.IsGenericType)
                {
                    // If dest isn't generic, it can't have the same structure as src
                    if (!dest.IsGenericType)
                        throw new Exception(string.Format(Resource.CantResolveGenericWithNonGeneric, src, dest));

                    // Generic arguments are matched by position, so the two types must have the
                    // same number of them.
                    var targs1 = src.GetGenericArguments();
                    var targs2 = dest.GetGenericArguments();
                    if (targs1.Length != targs2.Length)
                        throw new Exception(string.Format(Resource.SourceArgCountMismatched, src, dest));

                    // Resolve type arguments
                    for (int i = 0; i < targs1.Length; i++)
                        ResolveTypeArgs(targs1[i], targs2[i], r);
                }
                else
                {
                    // A non-generic, non-parameter source must match the destination's name
                    // exactly; no conversions or base types are considered.
                    if (src.Name != dest.Name)
                        throw new Exception(string.Format(Resource.CouldNotResolveSourceWithTarget, src, dest));
                }
            }
        }

        /// <summary>
        /// Unlike ResolveTypeArgs, nothing is recorded, so T against int in one position and T
        /// against float in another both count as compatible.
        /// </summary>
        public static bool AreTypesCompatible(this Type src, Type dest)
        {
            // Generic parameters can resolve themselves to anything
            if (src.IsGenericParameter || dest.IsGenericParameter)
                return true;

            // If generic types, compare generic parameters
            Type t1 = src, t2 = dest;
            if (t1.IsGenericType)
                t1 = src.GetGenericTypeDefinition();
            if (t2.IsGenericType)
                t2 = dest.GetGenericTypeDefinition();
            // Generic types are compared by their open definitions, so List<int> against
            // IArray<int> fails here. Non-generic types must be the identical Type.
            if (t1 != t2)
                return false;
            // Non-generic types yield empty argument arrays, so the check ends true once their
            // identity has matched.
            var t1TypeParameters = src.GetGenericArguments();
            var t2TypeParameters = dest.GetGenericArguments();
            if (t1TypeParameters.Length != t2TypeParameters.Length)
                return false;
            for (int i = 0; i < t2TypeParameters.Length; i++)
                if (!AreTypesCompatible(t1TypeParameters[i], t2TypeParameters[i]))
                    return false;

            return true;
        }

        /// <summary>
        /// Closes a generic method from concrete argument types. Example:
        /// Select&lt;T,U&gt;(IArray&lt;T&gt;, Func&lt;T,U&gt;) with arguments IArray&lt;int&gt; and
        /// Func&lt;int,string&gt; binds T to Int32 from the first parameter. The second parameter
        /// then confirms T and binds U to String, giving Select&lt;Int32,String&gt;.
        /// </summary>
        public static MethodInfo BuildConcreteMethod(MethodInfo mi, Type[] argTypes)
        {
            if (!mi.IsGenericMethod)
                return mi;

            // Read from the definition, so a closed method is closed again from the given types.
            var typeParameters = mi.GetGenericMethodDefinition().GetGenericArguments();
            var paramTypes = mi.GetGenericMethodDefinition().GetParameters();
            // One argument type is needed per declared parameter; optional parameters are not
            // filled in.
            if (argTypes.Length != paramTypes.Length)
                throw new Exception(string.Format(Resource.MismatchedNumberOfArguments, argTypes.Length, paramTypes.Length));
            if (typeParameters.Length == 0)
                return mi;

            // A method that was already closed is reopened so MakeGenericMethod can close it
            // again.
            if (!mi.IsGenericMethodDefinition)
                mi = mi.GetGenericMethodDefinition();

            // Argument types must be fully concrete, because an open argument would bind one type
            // variable to another.
            foreach (var type in argTypes)
                if (ContainsGenericParameters(type))
                    throw new Exception(string.Format(Resource.GenericParametersInTypeArguments, type));

            // Given the current types, resolve the variables to its values
            var typeResolution = new Dictionary<string, Type>();
            // Parameter types come from the definition, so they still hold the method's own type
            // parameters, which ResolveTypeArgs binds.
            for (int i = 0; i < argTypes.Length; i++)
                ResolveTypeArgs(paramTypes[i].ParameterType, argTypes[i], typeResolution);

            // Determine the type arguments to create the generic type
            var resolvedType = new List<Type>();
            // Every type parameter must appear in some parameter type. One used only in the return
            // type has no binding and throws.
            foreach (var t in typeParameters)
            {
                if (!typeResolution.ContainsKey(t.Name))
                    throw new Exception(string.Format(Resource.NoTypeResolutionFound, t.Name));
                resolvedType.Add(typeResolution[t.Name]);
            }

            return mi.MakeGenericMethod(resolvedType.ToArray());
        }


    /// <summary>
    /// Accepts only static, non-generic methods. Expression.GetDelegateType chooses a matching Func
    /// or Action from the parameter types plus the return type, and creates a custom delegate type
    /// when neither fits.
    /// </summary>
    public static Delegate MethodToDelegate(MethodInfo method)
    {
        if (method == null)
            throw new ArgumentNullException("method");

        if (!method.IsStatic)
            throw new ArgumentException(Resource.MethodMustBeStatic, "method");

        if (method.IsGenericMethod)
            throw new ArgumentException(Resource.MethodMustBeNotGeneric, "method");

        return method.CreateDelegate(
            Expression.GetDelegateType(
            (from parameter in method.GetParameters() select parameter.ParameterType)
            .Concat(new[] { method.ReturnType })
            .ToArray()));
    }

        public static IArray<T> ArrayToImmutableArray<T>(T[] xs) 
        {
            return ImmutableArray.ToIArray(xs);
        }

        /// <summary>
        /// One dynamic module is created when the class is first initialised and shared by all
        /// callers. RunAndCollect lets the runtime reclaim the assembly once nothing refers to it.
        /// </summary>
        public static ModuleBuilder ModulerBulder = AppDomain.CurrentDomain.
            DefineDynamicAssembly(new AssemblyName ("DynamicAssembly"),
            AssemblyBuilderAccess.RunAndCollect).DefineDynamicModule ("DynamicModule");

        // Given the number of arguments, return a generic type param of a method info
        // that is ensured to not clash with existing type parameters for a parameterized
        // function types
        public static Type GetNewGenericTypeParameter(int n, Type oldType)
        {
            // Can't parameterize this sort of thing
            if (n > 16)
                return oldType;
            // The index counts from 0 into _Dummy's 17 type parameters, so 2 gives T2 and 16 gives
            // TG. A negative n throws from the array index.
            return typeof(Util)
                    .GetMethod("_Dummy")
                    .GetGenericArguments()[n];
        }

        // This method is for producing a method info that we can extract
        // type parameters from
        public static void _Dummy<T0,T1,T2,T3,T4,T5,T6,T7,T8,T9,TA,TB,TC,TD,TE,TF,TG>() { }

        public static string DecodeXmlEntities(string s)
        {
            // Only these four entities are decoded, each pass working on the previous result, e.g.
            // "a &lt; b" becomes "a < b".
            s = s.Replace("&lt;", "<");
            s = s.Replace("&gt;", ">");
            s = s.Replace("&quot;", "\"");
            s = s.Replace("&apos;", "'");
            // &amp; is not decoded, and no replacement produces an '&', so the order of the four
            // passes does not change the result.
            return s;
        }
    }
}
