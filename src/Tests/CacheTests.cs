using NUnit.Framework;
using ViperEngine.Util;

namespace ViperEngine.Tests
{
    [TestFixture]
    public class CacheTests : ViperTestFramework
    {
        /// <summary>
        /// The cache starts at One and steps by Add 1 only when an evaluation is initialized.
        /// </summary>
        [Test]
        public void CacheAdvancesBetweenInitializedEvaluations()
        {
            var counter = CompileNode(Node("CachedValue", Node("CreateCache", Fxn("One"), Fxn("Add", 1), 2), 0));

            var state = new InstanceState();
            Assert.AreEqual(1, counter.DynamicInvoke(state));
            Assert.AreEqual(1, counter.DynamicInvoke(state));
            ViperMain.InitializeEvaluation(state);
            Assert.AreEqual(2, counter.DynamicInvoke(state));
            ViperMain.InitializeEvaluation(state);
            Assert.AreEqual(3, counter.DynamicInvoke(state));
        }
    }
}
