/*
 * Loads a renamings XML that shows Int32 as Integer and sets it as the global type renamer. It
 * checks the display name of int alone and inside a Func's type arguments, then restores the
 * previous renamer.
 */
using System.IO;
using NUnit.Framework;

namespace ViperEngine.Tests
{
    [TestFixture]
    public class TypeRenamerTests
    {
        [Test]
        public void RenamingsFileChangesDisplayedTypeNames()
        {
            var file = Path.Combine(Path.GetTempPath(), "type_renamings.xml");
            File.WriteAllText(file, "<renamings><type><type_name>Int32</type_name><type_display_name>Integer</type_display_name></type></renamings>");
            var renamer = ViperServices.TypeRenamer;
            try
            {
                ViperServices.TypeRenamer = ViperTypeRenamer.FromFile(file);
                Assert.AreEqual("Integer", Util.Util.TypeStringDisplay(typeof(int)));
                Assert.AreEqual("Func[Integer,Single->Integer]", Util.Util.TypeStringDisplay(typeof(System.Func<int, float, int>)));
            }
            finally
            {
                // Restored in finally because the renamer is static and shared with other tests.
                ViperServices.TypeRenamer = renamer;
            }
        }
    }
}
