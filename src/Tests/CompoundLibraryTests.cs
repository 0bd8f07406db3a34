/*
 * Saves two compounds, one calling the other, into a temporary folder. It checks that
 * LoadAndRegisterCompounds registers both into a new context with no messages. The loaded user
 * keeps its file name and computes (3 + 1) * (3 + 1) = 16.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using NUnit.Framework;
using ViperEngine.Util;

namespace ViperEngine.Tests
{
    [TestFixture]
    public class CompoundLibraryTests : ViperTestFramework
    {
        [Test]
        public void LoadAndRegisterCompoundsLoadsDependenciesFirst()
        {
            var folder = Path.Combine(Path.GetTempPath(), "ViperCompoundLibrary");
            Directory.CreateDirectory(folder);
            var x = Input("Int32", "x");
            var inner = CompoundSaveToFolder(Compound("LibrarySquare", Node("Multiply", x, x)), folder);
            var outer = CompoundSaveToFolder(Compound("LibrarySquareOfNext", Node("LibrarySquare", Node("Add", Input("Int32", "y"), 1))), folder);
            // The user is listed ahead of LibrarySquare, so success depends on the loader
            // resolving dependencies rather than on this order.
            var graphs = new Dictionary<string, GraphXML>
            {
                { "LibrarySquareOfNext", new GraphXML(outer) },
                { "LibrarySquare", new GraphXML(inner) },
            };
            var context = new CmpndAndOpContext(ViperContext.OpContext);
            var messages = new StringBuilder();

            ViperCompound.LoadAndRegisterCompounds(graphs, context, messages);

            // An empty message log means neither compound reported a problem.
            Assert.AreEqual("", messages.ToString());
            Assert.AreEqual(2, context.GetAllCompounds().Count);
            var user = (ViperCompound)context.GetOp("LibrarySquareOfNext");
            Assert.AreEqual(outer, user.LoadingFileName);
            Assert.AreEqual(16, user.Compile().DynamicInvoke(new InstanceState(), 3));
        }
    }
}
