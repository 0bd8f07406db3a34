/*
 * Checks CompileToMethodInfo and ViperDebugInfo. A graph compiled with debugging still runs and
 * writes pseudo-code text to a file beside the tool name. The debug rewriter accepts a lambda with
 * an unnamed parameter and an if without else. A function used inside another function can share
 * an argument node with it.
 */
using System.IO;
using System.Collections.Generic;
using System.Linq.Expressions;
using Autodesk.Sequences;
using NUnit.Framework;
using ViperEngine.Util;

namespace ViperEngine.Tests
{
    [TestFixture]
    public class CompileToMethodInfoTests : ViperTestFramework
    {
        [Test]
        public void DebuggableMethodRunsAndWritesItsPseudoCode()
        {
            var file = Path.Combine(Path.GetTempPath(), "DebuggableTool.maxtool");
            var debugFile = Path.ChangeExtension(file, ".txt");
            // Deleted first so the later read proves this compile wrote the file, found at the
            // tool path with a .txt extension.
            File.Delete(debugFile);
            var output = Node("Output: compound", Node("Multiply", Input("Int32", "x"), 5));

            var method = ViperCompiler.CompileToMethodInfo(new ViperGraph(output), file, true);

            // Invoked as a static method: null target, the InstanceState first, then the input x,
            // so 7 * 5 = 35.
            Assert.AreEqual(35, method.Invoke(null, new object[] { new InstanceState(), 7 }));
            StringAssert.Contains("Multiply(x, ", File.ReadAllText(debugFile));
        }

        [Test]
        public void DebugTextTakesUnnamedVariablesAndIfWithoutElse()
        {
            var x = Expression.Parameter(typeof(int));
            var lambda = Expression.Lambda(Expression.IfThen(Expression.Equal(x, Expression.Constant(0)), Expression.Constant(1)), x);
            var debugFile = Path.Combine(Path.GetTempPath(), "IfWithoutElse.txt");

            // The rebuilt lambda must still compile and run; with 0 the if branch is taken.
            var rebuilt = (LambdaExpression)new ViperDebugInfo(debugFile, new Dictionary<Expression, ViperNode>()).AddDebugInfo(lambda);

            rebuilt.Compile().DynamicInvoke(0);
            StringAssert.Contains("if (", File.ReadAllText(debugFile));
        }

        [Test]
        public void NestedFunctionsSharingAnArgumentNodeCompile()
        {
            // The inner function f(a) = (a + 1) * 2 and the outer g(y) = f(10) + (y + 1) both
            // take their argument at the one Add node's open input.
            var addOne = Node("Add", null, 1);
            var f = new Function { Node = Node("Multiply", addOne, 2) };
            // Worked: for xs = [1, 5], f(10) = (10 + 1) * 2 = 22, and g adds y + 1, giving 22 + 2
            // = 24 and 22 + 6 = 28.
            var g = new Function { Node = Node("Add", Node("At", Node("Map", Node("Unit", 10), f), 0), addOne) };
            var output = Node("Output: compound", Node("Map", Input("array", "xs"), g));

            var method = ViperCompiler.CompileToMethodInfo(new ViperGraph(output), "Nested.maxtool", false);

            var result = (IArray<int>)method.Invoke(null, new object[] { new InstanceState(), ImmutableArray.Create(1, 5) });
            CollectionAssert.AreEqual(new[] { 24, 28 }, result);
        }
    }
}
