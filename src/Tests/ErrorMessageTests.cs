/*
 * Checks that error messages name what failed. Compiling an Add given one argument names the node,
 * and looking up an unknown operator names it. Loading a file with another extension names that
 * extension. Loading compounds names a missing dependency and a cycle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using NUnit.Framework;
using ViperEngine.Serialization;
using ViperEngine.Util;

namespace ViperEngine.Tests
{
    /// <summary>
    /// The library's own error messages carry the facts their callers pass.
    /// </summary>
    [TestFixture]
    public class ErrorMessageTests : ViperTestFramework
    {
        [Test]
        public void CompilerAndLookupErrorsNameTheNode()
        {
            var add = Node("Add", 1);
            var compile = Assert.Throws<ViperCompilerException>(() => ViperCompiler.CompileToDelegate(new ViperGraph(add)));
            StringAssert.Contains(add.FullName, compile.Message);

            var lookup = Assert.Throws<Exception>(() => ViperContext.GlobalContext.GetOp("NoSuchOp"));
            StringAssert.Contains("NoSuchOp", lookup.Message);
        }

        [Test]
        public void LoadGraphWithContextRejectsAnotherExtension()
        {
            var file = Path.Combine(Path.GetTempPath(), "x.xml");
            // The file is well-formed XML, and the one error is expected to name its .xml
            // extension.
            File.WriteAllText(file, "<graph/>");
            var gom = new GraphObjectModel();
            Assert.IsFalse(ViperServices.LoadGraphWithContext(file, gom, ViperContext.GlobalContext));
            StringAssert.Contains(".xml", gom.GetErrorList().Single());
        }

        [Test]
        public void LoadAndRegisterCompoundsNamesMissingDependencyAndCycle()
        {
            var folder = Path.Combine(Path.GetTempPath(), "ViperErrorMessageTests");
            Directory.CreateDirectory(folder);
            // CycB is made over Add before CycA refers to it; the CycB then saved calls CycA, so
            // the two saved files call each other.
            Compound("CycB", Node("Add", 1, 2));
            var fileA = CompoundSaveToFolder(Compound("CycA", Node("CycB")), folder);
            var fileB = CompoundSaveToFolder(Compound("CycB", Node("CycA")), folder);

            var messages = new StringBuilder();
            // Only CycA is given, so its dependency CycB has no graph and the message names it as
            // a file name.
            var graphs = new Dictionary<string, GraphXML> { { "CycA", new GraphXML(fileA) } };
            ViperCompound.LoadAndRegisterCompounds(graphs, new CmpndAndOpContext(ViperContext.OpContext), messages);
            StringAssert.Contains("CycA", messages.ToString());
            StringAssert.Contains("File name: CycB", messages.ToString());

            // Cleared so the next assertion sees only the second run's messages.
            messages.Clear();
            // With both files given, each reaches the other and the cycle is reported from CycB's
            // side.
            graphs.Add("CycB", new GraphXML(fileB));
            ViperCompound.LoadAndRegisterCompounds(graphs, new CmpndAndOpContext(ViperContext.OpContext), messages);
            StringAssert.Contains("Node: CycB contains cyclical reference to itself through CycA", messages.ToString());
        }
    }
}
