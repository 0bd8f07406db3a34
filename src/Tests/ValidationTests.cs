/*
 * Checks Validate's rules for compounds and tools and the reports on deprecated operators; Graph
 * wraps a value in an output node with a new Guid.
 */
using System;
using System.Text;
using NUnit.Framework;
using ViperEngine.Util;

namespace ViperEngine.Tests
{
    [TestFixture]
    public class ValidationTests : ViperTestFramework
    {
        public class OldOps
        {
            /// <summary>
            /// The attribute's text is expected in the report for any graph using OldAdd.
            /// </summary>
            [Deprecated("Use Add.")]
            public static int OldAdd(int a, int b) { return a + b; }
        }

        static ViperGraph Graph(string identifier, ViperNode value)
        {
            var output = Node("Output: compound", value);
            return new ViperGraph(output, output.NodeTree, identifier, Guid.NewGuid());
        }

        [Test]
        public void CompoundAndToolRules()
        {
            // Int32 is registered as a parameter type so the tool's Int32 parameter below can be
            // built.
            ViperOp.RegisterTypeAsParameter<int>();

            // A compound may take its values from input nodes; a tool, validated with false, must
            // take them from parameter nodes, so the same Add over an input throws below.
            Graph("ValidCompound", Node("Add", Input("Int32", "a"), 1)).Validate(true);
            Graph("ValidTool", Node("Add", Param("Int32", "a"), 1)).Validate(false);
            var e = Assert.Throws<Exception>(() => Graph("InvalidTool", Node("Add", Input("Int32", "a"), 1)).Validate(false));
            StringAssert.Contains("should be represented as parameter nodes", e.Message);
        }

        [Test]
        public void DeprecatedOperatorsAreReported()
        {
            ViperOp.RegisterStaticMethods(typeof(OldOps));
            var messages = new StringBuilder();

            Graph("UsesOldAdd", Node("OldAdd", 1, 2)).GetDeprecatedOperatorMessages(messages);

            StringAssert.Contains("Node of type OldAdd", messages.ToString());
            StringAssert.Contains("Use Add.", messages.ToString());
        }
    }
}
