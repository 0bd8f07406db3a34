/*
 * Covers the ViperServices calls an editor makes on saved compound files. These are loading a
 * graph with typing into a caller's model, reading only a graph's info, getting a typed model back
 * as feedback, and filling an empty node with an operator's slots. SaveCompound writes each test
 * graph to a temp file named after its identifier.
 */
using System;
using System.IO;
using System.Linq;
using NUnit.Framework;
using ViperEngine.Serialization;
using ViperEngine.Util;

namespace ViperEngine.Tests
{
    /// <summary>
    /// The services an editor calls on a saved graph.
    /// </summary>
    [TestFixture]
    public class EditorServicesTests : ViperTestFramework
    {
        /// <summary>
        /// Wraps the value in an output node and saves it under the compound extension with the
        /// given identifier and a new Guid.
        /// </summary>
        static string SaveCompound(string identifier, ViperNode value)
        {
            var output = Node("Output: compound", value);
            var file = Path.Combine(Path.GetTempPath(), identifier + ViperFileExtensions.Instance.CompoundFileExt);
            SaveViperGraph(new ViperGraph(output, output.NodeTree, identifier, Guid.NewGuid()), file);
            return file;
        }

        [Test]
        public void LoadGraphWithContextTypesTheCallersModelAndKeepsItsErrors()
        {
            var gom = new GraphObjectModel();
            Assert.IsTrue(ViperServices.LoadGraphWithContext(SaveCompound("TypedForEditor", Node("Add", 1, 2)), gom, ViperContext.GlobalContext));
            var add = gom.Nodes.Values.Single(n => n.GetOperatorIdentifier() == "Add");
            // Slot 0's input socket is typed Int32 because both constants are ints.
            Assert.AreEqual("Int32", add.GetSlot(0).GetInputSocket().GetDataType());

            gom = new GraphObjectModel();
            // Adding an int to a string cannot be typed, so the call returns false but leaves its
            // errors on the caller's model.
            Assert.IsFalse(ViperServices.LoadGraphWithContext(SaveCompound("UntypedForEditor", Node("Add", 1, "text")), gom, ViperContext.GlobalContext));
            Assert.IsNotEmpty(gom.GetErrorList());
        }

        [Test]
        public void GraphInfoFeedbackAndNewNodes()
        {
            var file = SaveCompound("InfoForEditor", Node("Add", 1.5f, 2f));
            var info = new GraphObjectModel();
            Assert.IsTrue(ViperServices.LoadGraphInfoFromFile(file, info));
            Assert.AreEqual("InfoForEditor", info.GetGraphIdentifier());

            var gom = new GraphObjectModel();
            GomSerialization.LoadGraphObjectModelFromXElement(gom, new GraphXML(file), ViperContext.GlobalContext);
            // The returned model, not gom, is checked; adding 1.5f and 2f types Add's output at
            // slot 2 as Single.
            var typed = ViperServices.RequestGraphFeedback(gom);
            var add = typed.Nodes.Values.Single(n => n.GetOperatorIdentifier() == "Add");
            Assert.AreEqual("Single", add.GetSlot(2).GetOutputSocket().GetDataType());

            var node = new Node();
            Assert.IsTrue(ViperServices.UpdateGomNodeWithOp(node, "Add"));
            // Add gets four slots: inputs at 0 and 1, the output at 2 and a function slot at 3.
            Assert.AreEqual(4, node.GetSlotCount());
            Assert.IsTrue(node.GetSlot(1).HasInputSocket());
            Assert.AreEqual(Slot.SlotCategories.Function, node.GetSlot(3).GetSlotCategory());
            // An unknown identifier gives false rather than an exception.
            Assert.IsFalse(ViperServices.UpdateGomNodeWithOp(new Node(), "NoSuchOp"));
        }
    }
}
