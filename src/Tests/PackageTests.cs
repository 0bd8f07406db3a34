/*
 * Builds a tool that calls a compound saved in a clean temporary folder, then packs it and checks
 * the package while the tool file is rejected as one. It installs the package and unpacks it back
 * to the tool and compound files. It then reads the installed package's tool name, tool XML and
 * compound context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using NUnit.Framework;
using ViperEngine.Util;

namespace ViperEngine.Tests
{
    [TestFixture]
    public class PackageTests : ViperTestFramework
    {
        [Test]
        public void PackageCarriesToolAndCompound()
        {
            var folder = Path.Combine(Path.GetTempPath(), "ViperPackageTests");
            // Removed and recreated so the unpacked folder holds only this run's files.
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            var x = Input("Int32", "x");
            var compoundFile = CompoundSaveToFolder(Compound("PackagedSquare", Node("Multiply", x, x)), folder);
            // The compound is registered globally so the tool's PackagedSquare node can be built
            // and saved.
            ViperContext.GlobalContext.RegisterOp(CompoundLoad(compoundFile));
            ViperOp.RegisterTypeAsParameter<int>();
            var output = Node("Output: compound", Node("PackagedSquare", Param("Int32", "size")));
            var tool = Path.Combine(folder, "SquareTool" + ViperFileExtensions.Instance.ToolFileExt);
            SaveViperGraph(new ViperGraph(output, output.NodeTree, "SquareTool", Guid.NewGuid()), tool);
            var package = Path.Combine(folder, "SquareTool.mcg");
            var log = new StringBuilder();

            Assert.IsFalse(ViperPackage.CreatePackage(tool, package, log), log.ToString());
            Assert.IsTrue(ViperPackage.IsPackageValid(package, log));
            Assert.IsFalse(ViperPackage.IsPackageValid(tool, log));
            var installed = Path.Combine(folder, "installed", "SquareTool.mcg");
            Assert.IsTrue(ViperPackage.InstallPackage(package, installed, log));
            var files = new List<string>();
            Assert.IsTrue(ViperPackage.UnpackPackage(installed, Path.Combine(folder, "unpacked"), files, log));
            // Unpacking gives exactly the tool and the compound, compared by file name only.
            CollectionAssert.AreEquivalent(new[] { "SquareTool.maxtool", Path.GetFileName(compoundFile) }, files.Select(Path.GetFileName));

            log.Clear();
            // The log is cleared above so a failure here shows only this read's messages.
            var read = new ViperPackage(installed, log);
            Assert.IsFalse(read.Failed, log.ToString());
            Assert.AreEqual("SquareTool", read.ToolName);
            // The tool XML keeps its identifier under meta_info.
            Assert.AreEqual("SquareTool", read.ToolXml.Element("meta_info").Element("identifier").Value);
            Assert.AreEqual("PackagedSquare", read.PackageContext.GetAllCompounds().Single().Identifier);
        }
    }
}
