using System.IO;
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
            File.Delete(debugFile);
            var output = Node("Output: compound", Node("Multiply", Input("Int32", "x"), 5));

            var method = ViperCompiler.CompileToMethodInfo(new ViperGraph(output), file, true);

            Assert.AreEqual(35, method.Invoke(null, new object[] { new InstanceState(), 7 }));
            StringAssert.Contains("Multiply(x, ", File.ReadAllText(debugFile));
        }
    }
}
