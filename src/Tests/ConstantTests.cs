/*
 * Round-trips float constants, including extremes, NaN and both infinities, through their text
 * form and checks that each parses back as a float of equal value.
 */
using NUnit.Framework;

namespace ViperEngine.Tests
{
    [TestFixture]
    public class ConstantTests
    {
        [Test]
        public void FloatConstantsReadBackAsFloats()
        {
            foreach (var f in new[] { 1e20f, 1e-7f, float.NaN, float.PositiveInfinity, float.NegativeInfinity, 3f })
            {
                var text = ViperConstant.ConstantOperatorValueToString(ViperConstant.CreateConstant(f));
                var op = (ViperConstantOp)ViperConstant.Parse(text).Op;
                Assert.AreEqual(typeof(float), op.ValueType, text);
                Assert.AreEqual(f, (float)op.Value, text);
            }
        }
    }
}
