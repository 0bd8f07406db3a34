/*
 * Checks that Random gives the same value for the same two arguments, changes with the second and
 * keeps floats in 0 to 1. It checks that a node's text shows its input and constant. When the
 * requested folder does not exist, CreateFileOrGenerateTemp creates the file under an MCG folder
 * in the temp path instead.
 */
using System.IO;
using NUnit.Framework;
using ViperEngine.Util;

namespace ViperEngine.Tests
{
    [TestFixture]
    public class UtilitiesTests : ViperTestFramework
    {
        [Test]
        public void RandomNodeTextAndTempFiles()
        {
            Assert.AreEqual(Util.Random.GetFloat(7, 42), Util.Random.GetFloat(7, 42));
            Assert.AreNotEqual(Util.Random.GetInt(7, 42), Util.Random.GetInt(7, 43));
            Assert.That(Util.Random.GetFloat(7, 42), Is.InRange(0f, 1f));

            var text = Node("Add", Input("Int32", "a"), 3).StringRepresentation;
            StringAssert.Contains("input a : System.Int32", text);
            StringAssert.Contains(" = 3", text);

            var file = ViperMain.CreateFileOrGenerateTemp(Path.Combine(Path.GetTempPath(), "no such folder", "debug.txt"));
            Assert.AreEqual(Path.Combine(Path.GetTempPath(), "MCG", "debug.txt"), file);
            Assert.IsTrue(File.Exists(file));
        }
    }
}
