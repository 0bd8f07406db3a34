using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.SymbolStore;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

using ViperEngine.Resources;
using ViperEngine.Util;

using Microsoft.Xna.Framework;
using Autodesk.Sequences;

// We are using Linq Expression trees to represent
// and compile and execute code at runtime. A special type of lambda expression:
// <code>(params) => { ...statements; return final_expression; }</code>

namespace ViperEngine
{
    /// <summary>
    /// The main class for compiling Viper graphs into functioning methods
    /// </summary>
    public class ViperCompiler
    {
        /// <summary>
        /// Given a single node, expand a single node into it's LINQ Expression.
        /// </summary>
        /// <param name="node">The node to be expanded.</param>
        /// <param name="prev">prev is the previous compilation state (if any).
        /// New compiler state can be made for nested lambda expressions. This copies a few
        /// things from the previous state.
        /// </param>
        public ViperCompiler(ViperNode node, ViperCompiler prev = null)
        {
            // keeps the reference to the original node
            _graphRoot = node;

            if (prev != null)
            {
                // These are references and should be sharable with child states.
                _expressionsToNodes = prev._expressionsToNodes;

                // These get copied to the child so that the child compiles another instance of the prev.
                // nodes should be allowed to be expanded multiple times at different levels so we copy this dictionary.
                _nodesToExpressions = new Dictionary<ViperNode, Expression>(prev._nodesToExpressions);

                // These are copied since when compiling a lambda we over write (current references to the top level
                // input from the outer scope refer to top level input)
                _connectionPoints = new Dictionary<ViperConnectionPoint, Expression>(prev._connectionPoints);

                // We also copy the method calls for processing them so we don't have to re-reference them again
                foreach (var item in prev._methods)
                {
                    _methods.Add(item.Key, item.Value);
                }

                // These are shared so that the calls going through the cache operators come out
                // with the same ids for input values. Without this there may be cache misses in the lambda
                // that we didn't see at top level.
                _cacheIdDictionary = prev._cacheIdDictionary;
            }

            // Nested compilers reuse the resolver built for the root, so every level sees the same
            // resolved types.
            _graphTypeResolver = (prev != null) ? prev._graphTypeResolver : new ViperGraphTypeResolver(node, false);

            // The top level takes its parameters from the graph inputs and leads with state. A
            // nested lambda takes them only from its function arguments.
            if (prev == null)
            {
                ComputeGraphInputs();
            }
            else
            {
                ComputeFunctionInputs(_graphRoot);
            }
        }

        /// <summary>Track variables and statements inside of a graph</summary>
        /// <param name="expr">The expression to track.</param>
        /// <param name="baseVarName">The naming prefix to use in the variable declaration.</param>
        /// <returns>The variable the expression is assigned to</returns>
        private ParameterExpression CreateVariableAndStatement(Expression expr, string baseVarName)
        {
            // add variables and statements so that we can deal with compound operators and more complex tool graphs
            // these are tracked so that we build a block around everything and declare variables at the top.
            var varName = "_" + _varCount++ + baseVarName;
            // The name comes from the post-incremented counter, for example "_0Add" followed by
            // "_1Add". The counter is per instance, so names can repeat in nested lambdas, but
            // each ParameterExpression is still a distinct variable.
            var var = Expression.Parameter(expr.Type, varName);
            _variables.Add(var);
            // Arguments are built before their node, so their assignments always come earlier in
            // the statement list.
            _statements.Add(Expression.Assign(var, expr));

            return var;
        }

        /// <summary>
        /// Adds the node expression.
        /// Keeps track of all of the created expressions which will be used later.
        /// </summary>
        /// <param name="node">Node.</param>
        /// <param name="expr">Expr.</param>
        private Expression AddNodeExpression(ViperNode node, Expression expr)
        {
            // check in the case where the expression has already been added
            if (expr is ParameterExpression)
            {
                // A parameter or variable is already a stable reference and needs no new variable.
                // It is returned without being recorded for this node.
                return expr;
            }

            // The node is already associated with an expression.
            if (_nodesToExpressions.ContainsKey(node))
            {
                return _nodesToExpressions[node];
            }

            Expression newExp;

            // A pure node is assigned to a variable once, and every consumer reads that variable.
            // An impure node has its raw expression stored instead, so each place that uses it
            // evaluates it again.
            if (!node.Op.Impure)
            {
                // if we are here the node is not impure.

                // create a variable and expression statement around this node
                newExp = CreateVariableAndStatement(expr, node.Op.Identifier);

                // The map can't handle duplicate expression keys going in, one of the pair is dropped if a duplicate
                // occurs (the Expressions still retain a reference to the Node).
                if (!_expressionsToNodes.ContainsKey(expr))
                {
                    // Both the raw expression and its variable map back to the node, so debug info
                    // can resolve either one. The map is shared with nested compilers and Add
                    // throws on a repeated key, which is why each insert is checked first.
                    _expressionsToNodes.Add(expr, node);
                }

                if (!_expressionsToNodes.ContainsKey(newExp))
                {
                    _expressionsToNodes.Add(newExp, node);
                }
            }
            else // impure (e.g. because of caching) so don't make local variables
            {
                newExp = expr;
            }

            // continue with parent expression
            _nodesToExpressions.Add(node, newExp);

            return newExp;
        }

        /// <summary>
        /// Store the types of the graph input nodes in index order, count, and associate them with the
        /// parameters that were created.
        /// </summary>
        private void ComputeGraphInputs()
        {
            var method = _graphTypeResolver.GraphMethodInfo;

            if (method.ContainsGenericParameters)
            {
                throw new ViperCompilerException(_graphRoot, Resource.CompilingGenericMethod);
            }

            var types = method.GetParameters();

            // Make sure that we match the number of inputs we would get if we were to process the graph as a method
            var inputs = _graphRoot.GraphInputNodes;
            if (inputs.Count != types.Length)
            {
                throw new ViperCompilerException(
                    _graphRoot, string.Format(Resource.IncorrectNumberOfInputs, inputs.Count, types.Length));
            }

            if (inputs.Any(i => i.InterfaceIndex == -1))
            {
                throw new Exception("Input nodes were not assigned an interfaceIndex.");
            }

            // The state parameter is always first, so the compiled method takes InstanceState
            // followed by the graph inputs.
            _parameters = new List<ParameterExpression>() { _instanceStateExp };

            // Zip pairs inputs with method parameters by list position, and only then sorts by
            // InterfaceIndex. Each input keeps the parameter type at its own position, while the
            // lambda parameter order follows InterfaceIndex.
            foreach (var input in inputs.Zip(types, Tuple.Create).OrderBy(x => x.Item1.InterfaceIndex))
            {
                var param = Expression.Parameter(input.Item2.ParameterType, input.Item1.InputName);
                _expressionsToNodes.Add(param, input.Item1);
                _nodesToExpressions.Add(input.Item1, param);
                _parameters.Add(param);
            }
        }

        /// <summary>
        /// Stores the graph pieces from a function.
        /// </summary>
        /// <param name="node">The Node whose interface to process as the base for finding the named graph inputs.</param>
        private void ComputeFunctionInputs(ViperNode node)
        {
            var method = _graphTypeResolver.GetNodeAsFunctionMethodInfo(node);

            if (method.ContainsGenericParameters)
            {
                throw new ViperCompilerException(node, Resource.CompilingGenericMethod);
            }

            var types = method.GetParameters();

            if (!node.HasComputedFunction)
            {
                throw new ViperCompilerException(node, Resource.NoComputedFunctionAvailable);
            }

            var args = node.Function.Arguments.Select(arg => arg.ConnectionPoint).ToList();
            if (args.Count != types.Length)
            {
                throw new ViperCompilerException(
                    node, string.Format(Resource.IncorrectNumberOfInputs, args.Count, types.Length));
            }

            // Create the parameters in this method.
            for (var i = 0; i < types.Length; ++i)
            {
                // Parameters are named by position: x0, x1 and so on.
                var param = Expression.Parameter(types[i].ParameterType, $"x{i}");
                _parameters.Add(param);

                // Mapping the function argument to the new parameter lets unconnected inputs
                // inside the nested lambda resolve through FindConnectionPointExpression. It
                // replaces any mapping of the same connection point in the outer scope.
                _connectionPoints[args[i]] = param;
            }
        }

        /// <summary>
        /// Builds the expression of the root node and wraps it, together with the collected
        /// variables and statements, into a lambda expression taking the computed parameters.
        /// </summary>
        /// <returns>The lambda expression.</returns>
        public LambdaExpression CompileToLambdaExpression()
        {
            // Building the root fills _statements, so it must run before the list is copied.
            var result = BuildExpression(_graphRoot);

            // the last statement is the value of the block
            var statements = _statements.ToList();
            // The root's expression is the last item in the block, so it is the block's value and
            // sets the lambda's return type.
            statements.Add(result);

            return Expression.Lambda(Expression.Block(_variables, statements), _parameters);
        }

        /// <summary>
        /// Retrieve the expression associated with the connection point of the node.
        /// </summary>
        /// <param name="node">The node to retrieve an expression for.</param>
        private Expression FindConnectionPointExpression(ViperNode node, int index)
        {
            // A new key is built for every lookup. It only finds an entry if ViperConnectionPoint
            // compares equal by node and index.
            var connectionPoint = new ViperConnectionPoint(node, index);

            if (!_connectionPoints.ContainsKey(connectionPoint))
            {
                throw new ViperCompilerException(node, Resource.UnableToTrackTheCorrectConnectionPoint);
            }

            return _connectionPoints[connectionPoint];
        }

        /// <summary>
        /// Build the LINQ expression tree recursively.
        /// </summary>
        /// <param name="node">The node whose expression's to find / or create.</param>
        private Expression BuildExpression(ViperNode node)
        {
            try
            {
                if (_nodesToExpressions.ContainsKey(node))
                {
                    return _nodesToExpressions[node];
                }

                Expression expr;

                // If statement is a special case since true / false
                // blocks must remain independent from each other
                if (node.Op.Identifier == "If")
                {
                    expr = BuildConditionalExpression(node);
                }
                else
                {
                    var args = new Expression[node.Inputs.Length];
                    for (var i = 0; i < node.Inputs.Length; ++i)
                    {
                        if (node.Inputs[i] == null)
                        {
                            // A null input is an unconnected slot that must already be bound to a
                            // graph input or function argument.
                            args[i] = FindConnectionPointExpression(node, i);
                        }
                        else if (node.Inputs[i].AsValue)
                        {
                            args[i] = BuildExpression(node.Inputs[i].Source.Node);
                        }
                        else
                        {
                            // A non-value input passes the source node's function as a lambda
                            // rather than its value.
                            args[i] = BuildLocalLambdaExpression(node.Inputs[i].Source.Node);
                        }
                    }

                    expr = BuildExpressionWithArgs(node, args);
                }

                // A non-compiler exception is wrapped at the deepest node that failed. Outer
                // frames rethrow it unchanged, so the reported node is the innermost one.
                return AddNodeExpression(node, expr);
            }
            catch (ViperCompilerException)
            {
                // re-throw compiler exception
                throw;
            }
            catch (Exception e)
            {
                // create a compiler exception to show relevant to the node. Rethrow the exception from there.
                throw new ViperCompilerException(node, null, e);
            }
        }

        /// <summary>
        /// Get the method that corresponds to the node.
        /// Store it in the methods dictionary.
        /// </summary>
        /// <param name="node">The node whose expression to retrieve.</param>
        /// <exception cref="ViperCompilerException">if the method generated for the node contains any Generic
        /// Parameters.
        /// </exception>
        /// <returns>A MethodInfo containing relevant information to create calls / invocation expressions with.</returns>
        private MethodInfo GetNodeMethod(ViperNode node)
        {
            // if this node has already been seen use the same method
            if (_methods.ContainsKey(node))
            {
                return _methods[node];
            }

            var method = _graphTypeResolver.BuildCallableNodeMethod(node);

            if (ViperEngine.Util.Util.ContainsGenericParameters(method))
            {
                throw new ViperCompilerException(node, string.Format(Resource.MethodContainsGenericParameters, method));
            }

            // save the new method for the node
            _methods.Add(node, method);

            return method;
        }

        /// <summary>
        /// Builds the expression for a node given the expressions of its arguments.
        /// </summary>
        /// <param name="node">Node.</param>
        /// <param name="args">Arguments.</param>
        private Expression BuildExpressionWithArgs(ViperNode node, params Expression[] args)
        {
            if (_nodesToExpressions.ContainsKey(node))
            {
                return _nodesToExpressions[node];
            }

            // Parameter nodes are registered by ComputeGraphInputs or ComputeFunctionInputs before
            // building starts, so reaching this point means one was never bound.
            if (node.Op is ViperParameterBaseOp)
            {
                throw new ViperCompilerException(node, Resource.ParameterNotAlreadyAssociatedWithParameterAndStoredInLookupTable);
            }

            // ExpandCompounds runs before any compiler is created, so no compound should remain.
            if (node.Op is ViperCompound)
            {
                throw new ViperCompilerException(node, Resource.CompoundsShouldHaveBeenExpanded);
            }

            if (node.Op is ViperPrimitiveBinaryOp)
            {
                // Binary operands are passed through without casting, so both sides must already
                // share a type the Expression method accepts.
                return BuildBinaryExpression((ViperPrimitiveBinaryOp)node.Op, args);
            }

            if (node.Op is ViperConstantBaseOp)
            {
                return BuildConstantExpression((ViperConstantBaseOp)node.Op);
            }

            if (node.Op is ViperPassThroughOp)
            {
                if (args.Length != 1)
                {
                    throw new ViperCompilerException(node, Resource.PassThroughOperationShouldHaveOneArgument);
                }

                // The argument expression itself becomes the node's value. AddNodeExpression still
                // wraps it in a variable unless it is a parameter or variable.
                return args[0];
            }

            var method = GetNodeMethod(node);

            var mParams = ViperEngine.Util.Util.GetGenericParameters(method);
            if (mParams.ToArray().Length != 0)
            {
                throw new ViperCompilerException(node, string.Format(Resource.MethodContainsGenericParameters, method));
            }

            var argTypes = node.ParameterTypesRawOperator;

            // argTypes is indexed by argument position and must have at least as many entries as
            // args.
            args = args.Select((a, i) => BuildCastExpression(a, argTypes[i])).ToArray();

            // Call the resultant method with these arguments
            var call = Expression.Call(null, method, args);

            // Cache ids are handed out in the order caching nodes are first seen: the first gets
            // 0, the next 1, and so on. Entries are never removed, so Count always yields an
            // unused id. The dictionary is shared with nested compilers, so the same node gets the
            // same id at every level.
            if (node.Op.IsCachingOperator)
            {
                // cache calls needs the method uniqueId so we just generate consistent unique ids based
                // on an id dictionary to cut down on this price, and get Expressions for it
                if (!_cacheIdDictionary.ContainsKey(node))
                {
                    _cacheIdDictionary.Add(node, _cacheIdDictionary.Count);
                }

                // The constant is typed long. SetId's second parameter must accept long, or
                // Expression.Call throws.
                var exprUniqueKey = Expression.Constant(_cacheIdDictionary[node]);

                // add set id call
                var setIdMethod = call.Method.ReturnType.GetMethod("SetId", BindingFlags.Public | BindingFlags.Instance);
                // The return type of the caching call must declare a public instance SetId. The
                // node's value is whatever SetId returns, not the original call result.
                call = Expression.Call(call, setIdMethod, new Expression[] { _instanceStateExp, exprUniqueKey });
            }

            return call;
        }

        /// <summary>
        /// Create a block around the expression given.
        /// </summary>
        /// <returns>The block.</returns>
        /// <param name="func">Func.</param>
        private BlockExpression CreateBlock(Func<Expression> func)
        {
            // In If statements the true and false blocks may contain the same statements, and it cannot be
            // assumed that one block is evaluated before the other. Each block therefore gets its own
            // independent list of statements that describes how it is computed by itself.
            var currStatements = _statements;
            var currVariables = _variables;
            var currNodesToGraph = _nodesToExpressions;

            try
            {
                _statements = new List<Expression>();
                _variables = new List<ParameterExpression>();
                // The copy lets a branch reuse nodes already built outside it. Nodes first built
                // inside the branch are dropped when the map is restored, so a node used in both
                // branches and after the If is built separately in each place.
                _nodesToExpressions = new Dictionary<ViperNode, Expression>(_nodesToExpressions);

                var expr = func();

                // add last statement (no semi-colon)
                _statements.Add(expr);

                return Expression.Block(_variables, _statements);
            }
            finally
            {
                // The finally block restores the outer scope even when building a branch throws,
                // so a failed branch cannot leave statements in the enclosing block.
                _variables = currVariables;
                _statements = currStatements;
                _nodesToExpressions = currNodesToGraph;
            }
        }

        /// <summary>
        /// Builds the expression from input.
        /// In the case of a null input then we have a graph input connection point.
        /// Otherwise the expression of the node the input comes from is built.
        /// </summary>
        /// <returns>The expression.</returns>
        /// <param name="node">Node.</param>
        /// <param name="input">Index into the node input connections</param>
        private Expression BuildExpressionFromInput(ViperNode node, int input)
        {
            // Unlike BuildExpression, this ignores AsValue and always builds a connected input as
            // a value.
            if (node.Inputs[input] != null)
            {
                return BuildExpression(node.Inputs[input].Source.Node);
            }
            else
            {
                return FindConnectionPointExpression(node, input);
            }
        }

        /// <summary>
        /// Create a Statement Block around the inputs to an `If` subtree.
        /// Takes care of the blocks of the different outputs.
        /// </summary>
        /// <param name="node">Node.</param>
        /// <returns>The conditional expression.</returns>
        private Expression BuildConditionalExpression(ViperNode node)
        {
            // Process the condition into a statement that evaluates once
            var condition = BuildExpressionFromInput(node, 0);

            // Process true block of If node.
            var trueBlock = CreateBlock(() =>
            {
                // Each branch block has the type of its last expression. Expression.Condition
                // throws unless both branches match and the condition is bool.
                return BuildExpressionFromInput(node, 1);
            });

            // Process false block of If node.
            var falseBlock = CreateBlock(() =>
            {
                return BuildExpressionFromInput(node, 2);
            });

            // produce the final call that decides which block
            return Expression.Condition(condition, trueBlock, falseBlock);
        }

        /// <summary>
        /// Builds the constant expression.
        /// </summary>
        /// <param name="op">Op.</param>
        /// <exception cref="Exception">Could not find the expected Vector3 or Vector4 constructor</exception>
        /// <returns>The constant expression.</returns>
        private static Expression BuildConstantExpression(ViperConstantBaseOp op)
        {
            var constant = op.GetConstant();

            if (constant is Vector3)
            {
                // Put the vector3 into an expression since we can't put it directly into linq as a constant.
                var vConstructor = typeof(Vector3).GetConstructor(new Type[] { typeof(float), typeof(float), typeof(float) });
                if (vConstructor == null)
                {
                    throw new Exception("Internal exception: could not find the expected constructor Vector3(float, float, float)");
                }

                // The components are embedded as float constants, and the vector is constructed
                // each time the expression runs.
                var vector3 = (Vector3)constant;
                return Expression.New(vConstructor,
                                        Expression.Constant(vector3.X),
                                        Expression.Constant(vector3.Y),
                                        Expression.Constant(vector3.Z));
            }
            else if (constant is Vector4)
            {
                // Put the vector4 into an expression since we can't put it directly into linq as a constant.
                var vConstructor = typeof(Vector4).GetConstructor(new Type[] { typeof(float), typeof(float), typeof(float), typeof(float) });
                if (vConstructor == null)
                {
                    throw new Exception("Internal exception: could not find the expected constructor Vector4(float, float, float, float)");
                }

                var vector4 = (Vector4)constant;
                return Expression.New(vConstructor,
                                        Expression.Constant(vector4.X),
                                        Expression.Constant(vector4.Y),
                                        Expression.Constant(vector4.Z),
                                        Expression.Constant(vector4.W));
            }
            else if (constant is IArray<float>)
            {
                var immutableArray = constant as IArray<float>;
                // Each element becomes its own constant. For example, [1, 2, 3] becomes new
                // float[] { 1f, 2f, 3f }, which is passed to ArrayToImmutableArray<float>.
                var elements = immutableArray.ToList().Select(f => Expression.Constant(f)).ToArray();

                var newArray = Expression.NewArrayInit(typeof(float), elements);

                // The lookup is by name alone, so an overload of ArrayToImmutableArray would make
                // it ambiguous.
                var mConstructor = typeof(Util.Util).GetMethod("ArrayToImmutableArray").MakeGenericMethod(new Type[] { typeof(float) });

                // Call the resultant method with these arguments
                return Expression.Call(null, mConstructor, newArray);

            }
            else
            {
                // just return a constant value
                return Expression.Constant(op.GetConstant());
            }
        }

        // NOTE: Operators call the method of the Expression class with the name of the operator identifier.
        // 1. Multi Type Operations don't work. e.g.: An `int plus int` will work, but a `int plus float`
        // won't because expressions expect the same overload.
        // 2. Operators only work with the types the Expression class supports for the operation.
        private static Expression BuildBinaryExpression(ViperPrimitiveBinaryOp op, params Expression[] args)
        {
            // Calling a method of the Expression class, put here to emulate writing Expression.(methodName)
            return (Expression)typeof(Expression).GetMethod(
                op.Identifier, new Type[] { typeof(Expression), typeof(Expression) }).Invoke(null, new object[] { args[0], args[1] });
        }

        /// <summary>
        /// Casts expression x to type t unless t has generic parameters.
        /// </summary>
        /// <param name="x">The expression to cast.</param>
        /// <param name="t">The type to cast it to.</param>
        private static Expression BuildCastExpression(Expression x, Type t)
        {
            // A target type with open generic parameters gives nothing to convert to, so the
            // argument passes unchanged.
            if (x.Type == t || t.ContainsGenericParameters)
            {
                return x;
            }
            else if (t == typeof(bool) && x.Type == typeof(int))
            {
                // Conditions are done before we know what the precise types are so this needs to be here
                return Expression.NotEqual(x, Expression.Constant(0));
            }
            else
            {
                // Convert throws when no conversion between the types exists. BuildExpression then
                // wraps the error with this node.
                return Expression.Convert(x, t);
            }
        }

        /// <summary>
        /// Wraps a Func, so that it's computed once on the first call. All further calles will get the first result.
        /// </summary>
        /// <param name="func">The thunk.</param>
        public static Func<T> Internal__Memoize<T>(Func<T> func)
        {
            // This method is looked up by name with public binding in BuildFreeNodeExpression.
            // Renaming it or making it non-public breaks that lookup.
            T result;
            bool isComputed = false;

            result = default(T);
            object locker = new object();

            return () =>
            {
                // The first caller computes the value under the lock, and callers arriving at the
                // same time wait and then read the stored result. If func throws, isComputed stays
                // false, so the next call tries again.
                if (!isComputed)
                {
                    lock (locker)
                    {
                        if (!isComputed)
                        {
                            result = func();
                            isComputed = true;
                        }
                    }
                }
                return result;
            };
        }

        /// <summary>
        /// Builds an expression for a free node, which is evaluated only once through a memoized thunk.
        /// </summary>
        /// <param name="node">The ViperNode to get a "free" expression for.</param>
        public Expression BuildFreeNodeExpression(ViperNode node)
        {
            if (_nodesToExpressions.ContainsKey(node))
            {
                return _nodesToExpressions[node];
            }

            // The free node gets its own block, so its statements live inside the thunk instead of
            // the current statement list.
            var lambda = Expression.Lambda(CreateBlock(() => BuildExpression(node)));

            // use memoize so that it evaluates only once
            var memoizeMethod = typeof(ViperCompiler).GetMethod("Internal__Memoize").MakeGenericMethod(new[] { lambda.ReturnType });
            // The memoized thunk is stored in a variable at the current point in the statement
            // list, and every use of the node invokes it. The node is therefore computed lazily,
            // at most once per run of the compiled lambda. A new thunk is made on each run, so
            // results never carry over between runs.
            var expression = Expression.Invoke(CreateVariableAndStatement(Expression.Call(memoizeMethod, lambda), "__thunk__"));

            // add a memoized call to the node
            _nodesToExpressions.Add(node, expression);
            return expression;
        }

        /// <summary>
        /// Build a lambda expression for nodes which weren't in the input list and didn't have value associations
        /// created.
        /// </summary>
        /// <param name="node">The node whose function to compile into a lambda.</param>
        private LambdaExpression BuildLocalLambdaExpression(ViperNode node)
        {
            // make sure free vars are already set up.
            var function = node.ComputeOrGetFunction();
            // Free nodes are built in this scope before the child compiler is created. The child
            // copies _nodesToExpressions, finds their thunk invocations already there, and its
            // nested lambda closes over the outer thunk variables instead of rebuilding them.
            var freeNodes = function.GetFreeNodes();
            foreach (var freeNode in freeNodes)
            {
                BuildFreeNodeExpression(freeNode);
            }

            var localFuncCompiler = new ViperCompiler(node, this);
            return localFuncCompiler.CompileToLambdaExpression();
        }

        /// <summary>
        /// Expands the compounds of the graph and compiles it into a lambda expression.
        /// </summary>
        /// <returns>A LambdaExpression that can be used to work with CompileToMethodInfo and CompileToDelegate. The lambda expression captures the ViperGraph.</returns>
        /// <param name="graph">The ViperGraph we retrieve the LambdaExpression from.</param>
        public static LambdaExpression BuildLambda(ViperGraph graph)
        {
            var expanded = graph.ExpandCompounds();
            // Free nodes must be set up across the whole expanded graph before any compiler builds
            // a local lambda.
            SetupFunctionFreeNodes(expanded.NodeTree.ToArray());
            var compiler = new ViperCompiler(expanded);
            return compiler.CompileToLambdaExpression();
        }

        /// <summary>
        /// Compiles into a Delegate (having methodInfo underlying), by invoking BuildLambda and then
        /// compiling it and passing it back.
        /// </summary>
        public static Delegate CompileToDelegate(ViperGraph graph)
        {
            // BuildLambda does not run graph transformations itself, so they are applied here
            // first.
            graph.ProcessGraphTransformations();
            return BuildLambda(graph).Compile();
        }

        /// <summary>
        /// Compiles into MethodInfo.
        /// </summary>
        public static MethodInfo CompileToMethodInfo(ViperGraph graph, string fileName, bool debuggable)
        {
            // expand the compounds, compile the expression
            graph.ProcessGraphTransformations();
            var expanded = graph.ExpandCompounds();
            SetupFunctionFreeNodes(expanded.NodeTree.ToArray());
            var compiler = new ViperCompiler(expanded);
            var compiledLambda = compiler.CompileToLambdaExpression();

            // dynamic assembly because we can't reload assemblies after we load them.
            // see: http://stackoverflow.com/questions/1320126/unloading-assemblies-from-within-the-current-appdomain
            var assemblyName = new AssemblyName("ViperDynamicAssembly");
            // Every call defines a new dynamic assembly with the same name and replaces the static
            // module builder.
            var assemblyBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.RunAndSave);

            // If debugging is enabled, then add attributes to the assembly to indicate this
            if (debuggable)
            {
                var ctor = typeof(DebuggableAttribute).GetConstructor(new[] { typeof(DebuggableAttribute.DebuggingModes) });
                if (ctor != null)
                {
                    var attributeBuilder = new CustomAttributeBuilder(ctor, new object[] { DebuggableAttribute.DebuggingModes.Default | DebuggableAttribute.DebuggingModes.DisableOptimizations });
                    assemblyBuilder.SetCustomAttribute(attributeBuilder);
                }
            }

            // The second argument turns on symbol emission, which the PDB generator given to
            // CompileToMethod needs.
            _moduleBuilder = assemblyBuilder.DefineDynamicModule("ViperDynamicAssembly.dll", true);

            // each type gets a unique name
            var typeBuilder = _moduleBuilder.DefineType("_anonymous_type_" + _typeCount++, TypeAttributes.Public);

            // collect types from the lambda parameters because they are the inputs to this method
            var methodArgs = compiledLambda.Parameters.Select(p => p.Type).ToArray();

            // CompileToMethod needs a static method whose parameter types match the lambda's
            // parameters, state included.
            var method = typeBuilder.DefineMethod("main", MethodAttributes.Static | MethodAttributes.Public | MethodAttributes.HideBySig, compiledLambda.ReturnType, methodArgs);

            if (debuggable)
            {
                // write the debug source as a sibling of the given file
                var localpath = Path.GetFileNameWithoutExtension(fileName) + ".txt";
                try
                {
                    // For example, "C:\tools\graph.maxtool" gives the debug file "C:\tools\graph.txt".
                    var directory = Path.GetDirectoryName(fileName);
                    if (directory == null)
                    {
                        // This is thrown only to reach the catch below, which reports the
                        // attempted path.
                        throw new Exception();
                    }
                    localpath = Path.Combine(directory, localpath);
                    // The path returned here, which may differ from the one requested, is the file
                    // the debug info is written to.
                    localpath = ViperMain.CreateFileOrGenerateTemp(localpath);
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format(Resource.FailedToSaveToolDebugFile, localpath, ex.Message));
                }

                // This map is shared with nested compilers, so expressions inside local lambdas
                // can also be traced back to their nodes.
                var debugInfo = new ViperDebugInfo(localpath, compiler._expressionsToNodes);
                compiledLambda = (LambdaExpression)debugInfo.AddDebugInfo(compiledLambda);
            }

            // compile into the method with pdb debug information
            try
            {
                compiledLambda.CompileToMethod(method, DebugInfoGenerator.CreatePdbGenerator());
            }
            catch (PlatformNotSupportedException)
            {
                // The runtime cannot make a pdb generator (Mono): compile without one.
                compiledLambda.CompileToMethod(method);
            }

            // A MethodBuilder cannot be invoked. The runnable method is read from the type created
            // after CompileToMethod has emitted the body.
            var createdType = typeBuilder.CreateType();

            var createdMethod = createdType.GetMethod("main");
            return createdMethod;
        }

        /// <summary>
        /// Update the free nodes with complete list of node state.
        /// This should be processed on the entire graph, before compiling individual parts
        /// </summary>
        /// <param name="graphNodes"> The graph nodes should be the full list of nodes that
        /// should be processed.
        /// </param>
        public static void SetupFunctionFreeNodes(ViperNode[] graphNodes)
        {
            // clear everything first
            foreach (var node in graphNodes)
            {
                // All functions are cleared in a first pass before any are recomputed. A function
                // reached from several nodes is therefore never cleared after another consumer has
                // already computed it.
                foreach (var input in node.Inputs)
                {
                    // only look at non-value connections
                    if (input == null || input.AsValue)
                    {
                        continue;
                    }

                    var nInput = input.Source.Node;

                    nInput.ComputeOrGetFunction().ClearFreeNodes();
                }
            }

            // get all the free nodes for everything that will need pre-computed lambdas
            foreach (var node in graphNodes)
            {
                foreach (var input in node.Inputs)
                {
                    // only look at non-value connections
                    if (input == null || input.AsValue)
                    {
                        continue;
                    }

                    var nInput = input.Source.Node;
                    // Only non-value inputs are compiled as local lambdas, so only their functions
                    // need free nodes.
                    nInput.ComputeOrGetFunction().GetFreeNodes();
                }
            }
        }

        private int _varCount;

        /// <summary>
        /// The expressions generated for the nodes of the ViperGraph.
        /// </summary>
        private Dictionary<ViperNode, Expression> _nodesToExpressions = new Dictionary<ViperNode, Expression>();

        /// <summary>
        /// Use the expression to get to the node that generated it. Useful for when you are
        /// stumbling upon an expression and want to know which Viper Node generated it.
        /// </summary>
        private Dictionary<Expression, ViperNode> _expressionsToNodes = new Dictionary<Expression, ViperNode>();

        /// <summary>
        /// Ids come from the int Count and are widened to long.
        /// </summary>
        private Dictionary<ViperNode, long> _cacheIdDictionary = new Dictionary<ViperNode, long>();

        private List<ParameterExpression> _parameters = new List<ParameterExpression>();
        private readonly Dictionary<ViperConnectionPoint, Expression> _connectionPoints = new Dictionary<ViperConnectionPoint, Expression>();
        private readonly Dictionary<ViperNode, MethodInfo> _methods = new Dictionary<ViperNode, MethodInfo>();
        private List<ParameterExpression> _variables = new List<ParameterExpression>();
        private List<Expression> _statements = new List<Expression>();

        /// <summary>
        /// Reference to where we compile from
        /// </summary>
        private readonly ViperNode _graphRoot;

        private readonly ViperGraphTypeResolver _graphTypeResolver;

        /// <summary>
        /// The instance state parameter passed as the first input to the compiled graph.
        /// </summary>
        private static readonly ParameterExpression _instanceStateExp = Expression.Parameter(typeof(InstanceState), "state");

        /// <summary>
        /// The ModuleBuilder of the dynamic assembly the graph methods are compiled into.
        /// </summary>
        private static ModuleBuilder _moduleBuilder = null;

        /// <summary>
        /// Incremented each time we define a type, because the type builder must be given a unique name.
        /// </summary>
        private static int _typeCount = 0;
    }
}
