/*
 * Makes a compound, writes the operator documentation page to a temp file and checks that it holds
 * anchors for the built-in Add, the new compound, the Math category and the Compounds category.
 */
using System.IO;
using NUnit.Framework;
using ViperEngine.Util;

namespace ViperEngine.Tests
{
    [TestFixture]
    public class DocGeneratorTests : ViperTestFramework
    {
        [Test]
        public void OpDocsToFileDocumentsOperatorsAndCompounds()
        {
            Compound("DocumentedCompound", Node("Add", 1, 2));
            var file = Path.Combine(Path.GetTempPath(), "ops.html");

            DocGenerator.OpDocsToFile(file);

            var page = File.ReadAllText(file);
            StringAssert.Contains("<a id='doc_op_Add'></a>", page);
            StringAssert.Contains("<a id='doc_op_DocumentedCompound'></a>", page);
            StringAssert.Contains("<a id='doc_category_Math'></a>", page);
            StringAssert.Contains("<a id='doc_category_Compounds'></a>", page);
        }
    }
}
