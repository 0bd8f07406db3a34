/*
 * Registers the public static methods of CallerOps as operators and checks that one is listed and
 * compiles. Loading an operator meta info XML file gives a registered operator a display name, a
 * category and a new name for its first input. It also puts an identifier it cannot find into the
 * message log.
 */
using System.IO;
using System.Text;
using NUnit.Framework;
using ViperEngine.Util;

namespace ViperEngine.Tests
{
    /// <summary>
    /// A caller's own operators: registered from a class, then renamed from a meta info file.
    /// </summary>
    [TestFixture]
    public class OperatorRegistryTests : ViperTestFramework
    {
        /// <summary>
        /// Each public static method becomes an operator named after the method, as Tripled and
        /// Renamed are looked up below.
        /// </summary>
        public class CallerOps
        {
            public static int Tripled(int x) { return 3 * x; }

            public static int Renamed(int value) { return value; }
        }

        [Test]
        public void RegisterStaticMethodsMakesUsableOperators()
        {
            ViperOp.RegisterStaticMethods(typeof(CallerOps));

            CollectionAssert.Contains(ViperServices.GetAllOperatorIdentifiers(), "Tripled");
            // The node's only input is the constant 4, so the delegate takes just the
            // InstanceState and returns 3 * 4 = 12.
            Assert.AreEqual(12, CompileNode(Node("Tripled", 4)).DynamicInvoke(new InstanceState()));
        }

        [Test]
        public void LoadOperatorMetaInfoRenamesAndReportsUnknownOperators()
        {
            // Registered here as well so this test does not depend on running after the one above.
            ViperOp.RegisterStaticMethods(typeof(CallerOps));
            var file = Path.Combine(Path.GetTempPath(), "operator_meta_info.xml");
            File.WriteAllText(file, @"<operators>
  <operator><identifier>Renamed</identifier><displayName>Shown</displayName><category>Mine</category><arg0>input</arg0></operator>
  <operator><identifier>NoSuchOperator</identifier></operator>
</operators>");
            var message = new StringBuilder();

            ViperContext.LoadOperatorMetaInfo(file, ViperContext.GlobalContext, message);

            var op = ViperContext.GlobalContext.GetOp("Renamed");
            Assert.AreEqual("Shown", op.DisplayName);
            Assert.AreEqual("Mine", op.Category);
            Assert.AreEqual("input", op.InputPorts[0].Name);
            // The second entry names no registered operator, so it is reported in the log rather
            // than thrown.
            StringAssert.Contains("NoSuchOperator", message.ToString());
        }
    }
}
