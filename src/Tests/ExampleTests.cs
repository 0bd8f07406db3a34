using System;
using System.IO;
using NUnit.Framework;

namespace ViperEngine.Tests
{
    [TestFixture]
    public class ExampleTests
    {
        [Test]
        public void ExampleRunsTheGraphsFolder()
        {
            var graph = Path.Combine(TestContext.CurrentContext.TestDirectory, "../../../../../example/graphs/Squares.maxcompound");
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                Assert.AreEqual(0, Example.Program.Main(new[] { graph, "4" }));
            }
            finally
            {
                // Restored in finally so a failure doesn't leave the console captured for later
                // tests.
                Console.SetOut(console);
            }
            // Carriage returns are dropped so the expected text holds with either line ending.
            Assert.AreEqual("0\n1\n4\n9\n", output.ToString().Replace("\r", ""));
        }
    }
}
