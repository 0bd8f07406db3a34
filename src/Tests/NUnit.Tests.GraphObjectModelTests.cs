/*
 * Tests for the graph object model, which is the editable, serializable form of a graph. Test1
 * builds a model by hand, converts it to an executable ViperGraph, and evaluates one node. It then
 * saves the model to an XML file, loads it back, and checks field by field that nothing changed.
 * CompareGoms and CompareSockets hold the deep-equality checks shared by Test1 and Test2. The
 * remaining tests build graphs with the Node, Constant, Compound and Input helpers inherited from
 * the base fixture. They check version normalisation, type resolution, slot type strings, and
 * loading single node and connection elements. TestLoadingConnectionsFromXml only works on the
 * model filled by TestLoadingNodesFromXml, because its connections refer to node ids loaded there.
 */
using NUnit.Framework;
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using Autodesk.Sequences;
using ViperEngine.Serialization;
using ViperEngine.Util;

namespace ViperEngine.Tests
{
    /// <summary>
    /// The fixture derives from ViperTestFramework, which supplies the Node, Constant, Compound,
    /// Input and TestNode helpers used below without a qualifier.
    /// </summary>
    [TestFixture]
    public class GraphObjectModelTests : ViperEngine.Util.ViperTestFramework
    {
        /// <summary>
        /// Full round trip: model, then executable graph, then evaluation, then XML file, then
        /// reloaded model, with the original and the reload compared at the end.
        /// </summary>
        [Test]
        public void Test1()
        {
            // The identifier set just below contains angle brackets, slashes and both quote kinds,
            // so the XML save and load must escape and unescape them exactly for CompareGoms to
            // pass.
            GraphObjectModel gom = new GraphObjectModel();

            // Set graph properties
            gom.SetGraphIdentifier("Yay a graph!<>\\/\"'");
            gom.SetGraphDisplayName("YAY Display Name!");
            // Each run uses fresh GUIDs, so the checks compare against the local strings, not
            // fixed values. Guid.ToString() gives the lowercase hyphenated form, so
            // re-stringifying the converted graph's Guid at 160 and 161 produces the same text.
            string matId = Guid.NewGuid().ToString();
            gom.SetGraphClassId(matId);
            string graphId = Guid.NewGuid().ToString();
            gom.SetGraphUniqueGuid(graphId);
            // The version string is later compared to the converted graph as a System.Version.
            // This makes "1.2.3" equal new Version("1.2.3"), with build 3 and revision -1.
            gom.SetGraphVersion("1.2.3");
            gom.SetCategory("I'm a category");
            gom.SetCustomUi("CUSTOM!");
            gom.SetIsSimulationGraph(true);
            gom.SetGraphEditorButtonUi(true);
            gom.SetGraphAuthor("Author");
            gom.SetGraphCompany("Company");
            gom.SetGraphCopyright("Copyright");
            gom.SetGraphUrl("http://www.autodesk.com/");
            gom.SetGraphDescription("test graph");
            gom.SetGraphDeprecatedStatus(true);
            gom.SetGraphDeprecatedMessage("OOOOOH NOOOOOO!!! I'm deprecated");

            #region Create Constant Node
            Node constantNode = new Node();
            // Each UpdateGomNodeWithOp call is wrapped in an assert, so an operator name the
            // service cannot resolve fails the test here instead of at conversion.
            Assert.IsTrue(ViperServices.UpdateGomNodeWithOp(constantNode, "Constant"));
            // Node ids are chosen by hand. 111, 222 and 333 are the keys the converted graph is
            // indexed by at 151 to 153.
            constantNode.SetNodeId(111);
            constantNode.SetWidth(100);
            constantNode.SetHeight(100);
            constantNode.SetIsClosed(false);
            InputNodeData constantNodeData = new InputNodeData();
            // The constant's value is stored as text. After conversion, 156 expects the constant
            // op to print back as "3".
            constantNodeData.SetValue("3");
            constantNode.SetInputNodeData(constantNodeData);
            #endregion

            #region Create Input Node
            // The input node is neither connected nor grouped. It still counts toward the node
            // totals compared in CompareGoms, and its min, max, name and unit flag exercise every
            // InputNodeData field.
            Node inputNode = new Node();
            Assert.IsTrue(ViperServices.UpdateGomNodeWithOp(inputNode, "Input: Int32"));
            inputNode.SetNodeId(444);
            inputNode.SetWidth(400);
            inputNode.SetHeight(401);
            inputNode.SetIsClosed(false);
            InputNodeData inputNodeData = new InputNodeData();
            inputNodeData.SetValue("234");
            inputNodeData.SetMax("1000");
            inputNodeData.SetMin("0");
            inputNodeData.SetName("I am an input node");
            inputNodeData.SetUseSystemUnits(true);
            inputNode.SetInputNodeData(inputNodeData);
            #endregion

            #region Create RangeInclusiveFloat Node
            // This is the only node marked closed, so the IsClosed round trip is checked for both
            // true and false.
            Node raNode = new Node();
            Assert.IsTrue(ViperServices.UpdateGomNodeWithOp(raNode, "RangeInclusiveFloat"));
            raNode.SetNodeId(222);
            raNode.SetWidth(200);
            raNode.SetHeight(200);
            raNode.SetIsClosed(true);
            #endregion

            #region Create Cos (already compound) node
            Node cosNode = new Node();
            Assert.IsTrue(ViperServices.UpdateGomNodeWithOp(cosNode, "Cos"));
            cosNode.SetNodeId(333);
            cosNode.SetWidth(150);
            cosNode.SetHeight(150);
            cosNode.SetIsClosed(false);
            #endregion

            #region Create group node
            // Group ids 101 and 102 are listed in group membership alongside ordinary node ids, so
            // a group can contain another group by id.
            GroupNode groupNode1 = new GroupNode();
            groupNode1.SetTitle("Group1 title");
            groupNode1.SetNodeId(101);
            groupNode1.SetComment("GroupNode1 comment");
            groupNode1.SetWidth(102);
            groupNode1.SetHeight(101);
            groupNode1.SetXPos(77);
            groupNode1.SetYPos(88);
            // The four colour components are only ever compared position by position with the
            // reloaded group, so their channel order does not matter to this test.
            groupNode1.SetBackgroundColor(255, 5, 6, 7);
            groupNode1.SetAutoFitToContent(true);

            GroupNode groupNode2 = new GroupNode();
            groupNode2.SetTitle("Group2 title");
            groupNode2.SetNodeId(102);
            groupNode2.SetComment("GroupNode2 comment");
            groupNode2.SetWidth(103);
            groupNode2.SetHeight(121);
            groupNode2.SetXPos(75);
            groupNode2.SetYPos(85);
            groupNode2.SetBackgroundColor(255, 2, 3, 4);
            groupNode2.SetAutoFitToContent(false);

            // A new group starts with no members.
            Assert.IsTrue(groupNode1.GetAllContainedNodeIds().Length == 0);

            // After one add, the member list holds exactly the constant node's id, 111.
            groupNode1.AddNodeIdToGroupBox(constantNode.GetNodeId());
            Assert.IsTrue(groupNode1.GetAllContainedNodeIds().Length == 1);
            Assert.IsTrue(groupNode1.GetAllContainedNodeIds()[0] == constantNode.GetNodeId());

            // Group2 nests group1 (id 101) and also takes the range and cos nodes, giving three
            // members.
            groupNode2.AddNodeIdToGroupBox(groupNode1.GetNodeId());
            groupNode2.AddNodeIdToGroupBox(raNode.GetNodeId());
            groupNode2.AddNodeIdToGroupBox(cosNode.GetNodeId());
            Assert.IsTrue(groupNode2.GetAllContainedNodeIds().Length == 3);

            // Removing the cos node leaves 101 and 222. The count going from 3 to 2 shows removal
            // by id works and leaves the other members alone.
            groupNode2.RemoveNodeIdFromGroupBox(cosNode.GetNodeId());
            Assert.IsTrue(groupNode2.GetAllContainedNodeIds().Length == 2);
            #endregion

            #region Create connections and set up graph

            // All four nodes and both groups are registered before any connection is made, so
            // every connection endpoint belongs to a node already in the model.
            gom.AddNode(constantNode);
            gom.AddNode(inputNode);
            gom.AddNode(raNode);
            gom.AddNode(cosNode);
            gom.AddGroupNode(groupNode1);
            gom.AddGroupNode(groupNode2);

            // Connect Constant#3 to raNode.input
            gom.AddConnection(new Connection(constantNode.GetSlot(0).GetOutputSocket(),
				                             raNode.GetSlot(0).GetInputSocket()));

            // Connect raNode.output to cos.input
			gom.AddConnection(new Connection(raNode.GetSlot(1).GetOutputSocket(),
                                             cosNode.GetSlot(0).GetInputSocket()));
			
            #endregion

            #region make graph and test stuff

            // Conversion resolves operators through the global context, the same one used when
            // reloading at 216.
            ViperGraph viperGraph = GomUtilities.GomToViperGraph(gom, ViperContext.GlobalContext);

            // ToDictionary throws on duplicate ids, and the indexers below throw when an id is
            // absent. A lost or duplicated node therefore fails the test at these lines.
            Dictionary<long, ViperNode> nodesToViperNodes = viperGraph.Nodes.ToDictionary(n => n.Id);

            ViperNode vConstantNode = nodesToViperNodes[111];
            ViperNode vRaNode = nodesToViperNodes[222];
            ViperNode vCosNode = nodesToViperNodes[333];
            Assert.IsTrue(vConstantNode != null && vRaNode != null && vCosNode != null);

            // The constant's op must be a constant-type op, and its value must print back as the
            // "3" stored at 50.
            Assert.IsTrue(vConstantNode.Op is ViperConstantBaseOp && ((ViperConstantBaseOp)vConstantNode.Op).GetConstant().ToString() == "3");

            // Each assert checks both that the model getter returns what was set and that the
            // converted graph carries the same value.
            Assert.IsTrue(gom.GetGraphIdentifier() == "Yay a graph!<>\\/\"'" && viperGraph.Identifier == gom.GetGraphIdentifier());
            Assert.IsTrue(gom.GetGraphDisplayName() == "YAY Display Name!" && viperGraph.DisplayName == gom.GetGraphDisplayName());
            Assert.IsTrue(gom.GetGraphClassId() == matId && viperGraph.ContentId.ToString() == gom.GetGraphClassId());
            Assert.IsTrue(gom.GetGraphUniqueGuid() == graphId && viperGraph.GraphVersionGuid.ToString() == gom.GetGraphUniqueGuid());
            // Version equality compares all four components, so the converted graph must hold
            // exactly 1.2.3 with no revision.
            Assert.IsTrue(gom.GetGraphVersion() == "1.2.3" && viperGraph.Version == new Version(gom.GetGraphVersion()));
            Assert.IsTrue(gom.GetCategory() == "I'm a category" && viperGraph.Category == gom.GetCategory());
            Assert.IsTrue(gom.GetIsSimulationGraph() == true && viperGraph.IsSimulationGraph == gom.GetIsSimulationGraph());
            Assert.IsTrue(gom.GetGraphEditorButtonUi() == true && viperGraph.AddGraphEditorRollout == gom.GetGraphEditorButtonUi());
            Assert.IsTrue(gom.GetCustomUi() == "CUSTOM!" && viperGraph.CustomUI == gom.GetCustomUi());
            // These metadata fields are checked on the model only; the converted graph is not
            // compared for them.
            Assert.IsTrue(gom.GetGraphAuthor() == "Author");
            Assert.IsTrue(gom.GetGraphCompany() == "Company");
            Assert.IsTrue(gom.GetGraphCopyright() == "Copyright");
            Assert.IsTrue(gom.GetGraphUrl() == "http://www.autodesk.com/");
            Assert.IsTrue(gom.GetGraphDescription() == "test graph");
            Assert.IsTrue(gom.GetGraphDeprecatedStatus() == true);
            Assert.IsTrue(gom.GetGraphDeprecatedMessage() == "OOOOOH NOOOOOO!!! I'm deprecated");


            // The two connections must turn into input sources on the target nodes.
            // ReferenceEquals requires the source to be the very node instance in the graph, not
            // an equal copy.
            Assert.IsTrue(vCosNode.Inputs[0].AsValue);
            Assert.IsTrue(vRaNode.Inputs[0].AsValue);
            Assert.IsTrue(ReferenceEquals(vCosNode.Inputs[0].Source.Node, vRaNode));
            Assert.IsTrue(ReferenceEquals(vRaNode.Inputs[0].Source.Node, vConstantNode));

            // TestNode evaluates the cos node and hands its result, typed as an array of floats,
            // to the predicate. A false return fails the test.
            TestNode<IArray<float>>(vCosNode, a => 
            {
                // The array must have exactly three elements before any of them is indexed.
                if (a.Count != 3)
                {
                    return false;
                }

                // The expected values are cos 0, cos 0.5 and cos 1, each within 0.0001. So the
                // range node fed by the constant 3 must deliver the angles 0, 0.5 and 1.
                if (Math.Abs(a[0] - 1) > 0.0001 || 
                    Math.Abs(a[1] - 0.877582550f) > 0.0001 || 
                    Math.Abs(a[2] - 0.54030228f) > 0.0001)
                {
                    return false;
                }

                return true;
            });
                            
            #endregion

            #region save and load from Xml & compare
            // The model is serialized to an XElement first. It is then written to a fixed file
            // under the system temp folder, and XElement.Save replaces any file left by an earlier
            // run.
            var xele = GomSerialization.SaveGraphObjectModelToXElement(gom);

            string tmpFolder = Path.Combine(Path.GetTempPath(), "GraphObjectModelTests");
            string tmpFile = Path.Combine(tmpFolder, "Test1_SaveLoadGom.txt");
            // Directory.CreateDirectory also succeeds when the folder already exists; the check
            // only skips the call.
            if (!Directory.Exists(tmpFolder))
            {
                Directory.CreateDirectory(tmpFolder);
            }

            xele.Save(tmpFile);
            Assert.IsTrue(System.IO.File.Exists(tmpFile));

            // The clone is compared before loading, so a failure here points at Clone, not at
            // serialization.
            CompareGoms(gom, gom.Clone());

            GraphObjectModel newGom = new GraphObjectModel();
            // The reload reads the file just written, not the in-memory element, so the on-disk
            // text is what gets tested.
            GomSerialization.LoadGraphObjectModelFromXElement(newGom, new GraphXML(tmpFile), ViperContext.GlobalContext);
            // Any error the loader recorded fails the test even if every compared field matches.
            Assert.IsTrue(newGom.GetErrorCount() == 0);

            CompareGoms(gom, newGom);
            #endregion
        }

        /// <summary>
        /// Deep equality of two models, with the first taken as the reference. Nodes and groups are
        /// looked up in the second model by the first model's ids, and the equal counts at the
        /// start rule out extra entries in the second.
        /// </summary>
        public void CompareGoms(GraphObjectModel gom, GraphObjectModel newGom)
        {
            #region Compare Base Graph properties
            // Equal node counts, together with every original id being found at 250, mean both
            // models hold the same set of node ids.
            Assert.AreEqual(newGom.Nodes.Count, gom.Nodes.Count);
            Assert.AreEqual(newGom.GetConnections().Count, gom.GetConnections().Count);
            Assert.AreEqual(newGom.GetGraphClassId(), gom.GetGraphClassId());
            Assert.AreEqual(newGom.GetGraphIdentifier(), gom.GetGraphIdentifier());
            Assert.AreEqual(newGom.GetGraphDisplayName(), gom.GetGraphDisplayName());
            Assert.AreEqual(newGom.GetGraphVersion(), gom.GetGraphVersion());
            Assert.AreEqual(newGom.GetGraphUniqueGuid(), gom.GetGraphUniqueGuid());
            Assert.AreEqual(newGom.GetCategory(), gom.GetCategory());
            Assert.AreEqual(newGom.GetCustomUi(), gom.GetCustomUi());
            Assert.AreEqual(newGom.GetIsSimulationGraph(), gom.GetIsSimulationGraph());
            Assert.AreEqual(newGom.GetGraphEditorButtonUi(), gom.GetGraphEditorButtonUi());
            Assert.AreEqual(newGom.GetGraphAuthor(), gom.GetGraphAuthor());
            Assert.AreEqual(newGom.GetGraphCompany(), gom.GetGraphCompany());
            Assert.AreEqual(newGom.GetGraphCopyright(), gom.GetGraphCopyright());
            Assert.AreEqual(newGom.GetGraphUrl(), gom.GetGraphUrl());
            Assert.AreEqual(newGom.GetGraphDescription(), gom.GetGraphDescription());
            Assert.AreEqual(newGom.GetGraphDeprecatedStatus(), gom.GetGraphDeprecatedStatus());
            Assert.AreEqual(newGom.GetGraphDeprecatedMessage(), gom.GetGraphDeprecatedMessage());
            // This is a summary check through the model's own property comparison, on top of the
            // per-field asserts above it.
            Assert.IsTrue(gom.CompareGraphProperties(newGom));
            #endregion

            // Compare nodes
            foreach (var curNode in gom.Nodes.Values)
            {
                Node newNode = newGom.GetNode(curNode.GetNodeId());
                Assert.IsNotNull(newNode);

                // Compare node properties in the Gom.
                Assert.AreEqual(newNode.GetXPos(), curNode.GetXPos(), .01f);
                Assert.AreEqual(newNode.GetYPos(), curNode.GetYPos(), .01f);
                Assert.AreEqual(newNode.GetIsCompound(), curNode.GetIsCompound());
                Assert.AreEqual(newNode.GetOperatorDisplayName(), curNode.GetOperatorDisplayName());
                Assert.AreEqual(newNode.GetOperatorIdentifier(), curNode.GetOperatorIdentifier());
                Assert.AreEqual(newNode.GetIsConstantNode(), curNode.GetIsConstantNode());
                Assert.AreEqual(newNode.GetIsInputNode(), curNode.GetIsInputNode());
                Assert.AreEqual(newNode.GetWidth(), curNode.GetWidth(), .01f);
                Assert.AreEqual(newNode.GetHeight(), curNode.GetHeight(), .01f);
                Assert.AreEqual(newNode.GetUiName(), curNode.GetUiName());
                Assert.AreEqual(newNode.GetIsClosed(), curNode.GetIsClosed());
                Assert.AreEqual(newNode.GetCategory(), curNode.GetCategory());
                Assert.AreEqual(newNode.GetDescription(), curNode.GetDescription());
                Assert.AreEqual(newNode.GetDeprecatedStatus(), curNode.GetDeprecatedStatus());
                Assert.AreEqual(newNode.GetDeprecatedMessage(), curNode.GetDeprecatedMessage());
                
                // Node data
                InputNodeData id = newNode.GetInputNodeData();
                InputNodeData idCur = curNode.GetInputNodeData();
                Assert.AreEqual(id.GetMax(), idCur.GetMax());
                Assert.AreEqual(id.GetMin(), idCur.GetMin());
                Assert.AreEqual(id.GetName(), idCur.GetName());
                Assert.AreEqual(id.GetUseSystemUnits(), idCur.GetUseSystemUnits());
                Assert.AreEqual(id.GetValue(), idCur.GetValue());

                // Compare slots
                for (int slotArrayIndex = 0; slotArrayIndex < curNode.GetSlotCount(); slotArrayIndex++)
                {
                    Slot slotCur = curNode.GetSlot(slotArrayIndex);
                    Slot slot = newNode.GetSlot(slotArrayIndex);

                    // Index positions where both slots are null are skipped. If only one is null,
                    // one of the two IsNotNull asserts fails.
                    if (slotCur != null || slot != null)
                    {
                        Assert.IsNotNull(slotCur);
                        Assert.IsNotNull(slot);


                        // Compare slot category
                        Assert.AreEqual(slot.HasSlotCategory(), slotCur.HasSlotCategory());
                        Assert.AreEqual(slot.GetSlotCategory(), slotCur.GetSlotCategory());

                        // Compare input sockets
                        if (slotCur.HasInputSocket() && slot.HasInputSocket())
                        {
                            Socket SOCKETCUR = slotCur.GetInputSocket();
                            Socket SOCKET = slot.GetInputSocket();
                            // The flag passed is true for input sockets and false for output
                            // sockets. CompareSockets requires both sockets' InputOrOutput to
                            // equal it.
                            CompareSockets(SOCKETCUR, SOCKET, true);
                        }

                        else
                        {
                            Assert.IsNull(slotCur.GetInputSocket());
                            Assert.IsNull(slot.GetInputSocket());
                        }

                        // Compare Output sockets
                        if (slotCur.HasOutputSocket() && slot.HasOutputSocket())
                        {
                            Socket SOCKETCUR = slotCur.GetOutputSocket();
                            Socket SOCKET = slot.GetOutputSocket();
                            CompareSockets(SOCKETCUR, SOCKET, false);
                        }
                        else
                        {
                            Assert.IsNull(slotCur.GetOutputSocket());
                            Assert.IsNull(slot.GetOutputSocket());
                        }
                    }
                }
            }

            // Compare group nodes
            foreach (GroupNode curGroupNode in gom.GroupNodes.Values)
            {
                // Groups are matched by id in the same way as nodes.
                GroupNode newGroupNode = newGom.GetGroupNode(curGroupNode.GetNodeId());
                Assert.IsNotNull(newGroupNode);

                // Compare group node properties in the Gom.
                Assert.AreEqual(curGroupNode.GetTitle(), newGroupNode.GetTitle());
                Assert.AreEqual(curGroupNode.GetNodeId(), newGroupNode.GetNodeId());
                Assert.AreEqual(curGroupNode.GetComment(), newGroupNode.GetComment());
                Assert.AreEqual(curGroupNode.GetWidth(), newGroupNode.GetWidth());
                Assert.AreEqual(curGroupNode.GetHeight(), newGroupNode.GetHeight());
                Assert.AreEqual(curGroupNode.GetXPos(), newGroupNode.GetXPos());
                Assert.AreEqual(curGroupNode.GetYPos(), newGroupNode.GetYPos());
                int r, g, b, a;
                // Both colours are read with the same out-parameter order, so the components line
                // up whatever order the method uses.
                curGroupNode.GetBackgroundColor(out r, out g, out b, out a);
                int rn, gn, bn, an;
                newGroupNode.GetBackgroundColor(out rn, out gn, out bn, out an);
                Assert.AreEqual(r, rn);
                Assert.AreEqual(g, gn);
                Assert.AreEqual(b, bn);
                Assert.AreEqual(a, an);
                Assert.AreEqual(curGroupNode.GetAutoFitToContent(), newGroupNode.GetAutoFitToContent());
                // Members are compared by count, then by containment. Ordering is ignored, so
                // {101, 222} matches {222, 101}.
                Assert.AreEqual(curGroupNode.GetAllContainedNodeIds().Length, newGroupNode.GetAllContainedNodeIds().Length);

                // Compare contained nodes
                var newNodeIds = newGroupNode.GetAllContainedNodeIds();
                foreach (var oldNodeId in curGroupNode.GetAllContainedNodeIds())
                {
                    Assert.IsTrue(newNodeIds.Contains(oldNodeId));
                }
            }
        }

        /// <summary>
        /// Checks that two sockets have the same owner, slot and direction, and carry the same set
        /// of connections.
        /// </summary>
        private void CompareSockets(Socket socket, Socket newSocket, bool inputOrOutput)
        {

            Assert.AreEqual(socket.NodeId, newSocket.NodeId);
            Assert.AreEqual(socket.SlotIndex, newSocket.SlotIndex);

            // Both sockets must share a direction, and that direction must match the caller's
            // expectation.
            Assert.IsTrue(newSocket.InputOrOutput == socket.InputOrOutput && socket.InputOrOutput == inputOrOutput);

            Assert.AreEqual(socket.Connections.Count, newSocket.Connections.Count);

            // Each connection becomes an endpoint string, for example
            // "NodeId=111,slotIndex=0:NodeId=222,slotIndex=0" for the constant-to-range link in
            // Test1.
            var cls = new List<string>();
            foreach (Connection curConn in socket.Connections.Values)
            {
                var src = curConn.GetSourceSocket();
                var dest = curConn.GetDestinationSocket();
                cls.Add("NodeId=" + src.NodeId + ",slotIndex=" + src.SlotIndex + ":NodeId=" + dest.NodeId +
                        ",slotIndex=" + dest.SlotIndex);
                // Connection ids are not compared between the models, only endpoints, so the ids
                // may differ after cloning or loading.
                Assert.IsTrue(curConn.GetId().ToString() != null);
            }
            
            var nls = new List<string>();
            foreach (Connection newConn in newSocket.Connections.Values)
            {
                var nsrc = newConn.GetSourceSocket();
                var ndest = newConn.GetDestinationSocket();
                nls.Add("NodeId=" + nsrc.NodeId + ",slotIndex=" + nsrc.SlotIndex + ":NodeId=" + ndest.NodeId +
                        ",slotIndex=" + ndest.SlotIndex);
                Assert.IsTrue(newConn.GetId().ToString() != null);
            }

            // compare, doesn't matter the order, just that we have the same connections
            cls.Sort();
            nls.Sort();
            Assert.IsTrue(cls.SequenceEqual(nls));
        }

        /// <summary>
        /// A two-part version must read back with the build number filled in, so "1.2" becomes
        /// "1.2.0".
        /// </summary>
        [Test]
        public void VersionWithoutBuildReadsBack()
        {
            // The smallest usable graph: an output-compound node fed by a constant.
            var gom = GomUtilities.ViperGraphToGom(new ViperGraph(Node("Output: compound", Constant("1"))));
            gom.SetGraphVersion("1.2");
            var loaded = new GraphObjectModel();
            // Saving and loading stay in memory here; the saved element is wrapped in a GraphXML
            // with a file name, and no operator context is passed, unlike at 216.
            GomSerialization.LoadGraphObjectModelFromXElement(loaded, new GraphXML(GomSerialization.SaveGraphObjectModelToXElement(gom), "Versioned.maxcompound"));
            Assert.AreEqual("1.2.0", loaded.GetGraphVersion());
        }

        [Test]
        public void Test2()
        {
            // Ids are set on the graph nodes before conversion, and the lookups at 413 and 414
            // depend on the model keeping those ids.
            var one  = Node("Pair");            one.Id = 111;
            var two  = Node("Pass-through: any");   two.Id = 222;
            
            // The first constructor argument is null and the nodes are passed as an array, so the
            // graph starts unconnected.
            var gom = GomUtilities.ViperGraphToGom(new ViperGraph(null, new [] { one, two }));
            
            var gnode1 = gom.GetNode(one.Id);
            var gnode2 = gom.GetNode(two.Id);

            // The inline comment marks the direction: the pass-through node is the source and the
            // pair node is the target. Following the layout checked in
            // VerifyBasicGomNodeProperties (inputs first, then the value output, then the function
            // output), slot 1 of a one-input node is its value output.
            gom.AddConnection(new Connection(gnode2.GetSlot(1).GetOutputSocket(),   // B to A
                                             gnode1.GetSlot(0).GetInputSocket()));

            // The connected model must also survive Clone.
            CompareGoms(gom, gom.Clone());

            var viperGraph = GomUtilities.GomToViperGraph(gom, ViperContext.GlobalContext);
            
            // The resolver receives every node of the converted graph. Only non-null results are
            // asserted below, not the resolved types themselves.
            var viperTypeResolver = new ViperGraphTypeResolver(viperGraph.Nodes.ToList(), null, true);
            var node1 = viperGraph.Nodes.First(n => n.Id == one.Id);
            var node2 = viperGraph.Nodes.First(n => n.Id == two.Id);

            var node1ResolvedTypes = viperTypeResolver.GetNodeWithResolvedTypes(node1);
            var node2ResolvedTypes = viperTypeResolver.GetNodeWithResolvedTypes(node2);

            Assert.IsNotNull(node1ResolvedTypes);
            Assert.IsNotNull(node2ResolvedTypes);
        }

        [Test]
        public void TestViperServicesTypeStrings()
        {
            // Two unconnected nodes with fixed ids, used only to inspect the slot type strings the
            // service reports.
            var xpass = Node("Pass-through: function1");
            const long passId = 111;
            xpass.Id = passId;
            
            var xapply = Node("Apply1");
            const long applyId = 222;
            xapply.Id = applyId;

            var gom = GomUtilities.ViperGraphToGom(new ViperGraph(null, new [] { xpass, xapply }));
            // Feedback is a model indexed by node id, built from the converted graph. Its slots
            // are checked against the operators' own port types.
            var feedback = ViperServices.RequestGraphFeedback(gom);
            var passnode = feedback.Nodes[passId];
            var applynode = feedback.Nodes[applyId];

            {
            // There's thre slots for this type of node, should be 1: the instance of function, 2: value output, 3: function output
            Assert.AreEqual(3, passnode.GetSlotCount(), "Pass-through: function1 node did not have three slots");

            // 1: the instance of function, 
            var slot1 = passnode.GetSlot(0);
            // Data type strings are compared to TypeRenamer.Rename("Func"), not to a literal, so
            // they follow whatever renaming the service applies.
            Assert.AreEqual(true, slot1.HasInputSocket(),  "Pass-through: function1 did not have an input socket");
            Assert.AreEqual(slot1.GetSlotCategory(), Slot.SlotCategories.None, "Pass-through: function1 did not have the right slot category");
            Assert.AreEqual(ViperServices.TypeRenamer.Rename("Func"), slot1.GetInputSocket().GetDataType(), "Pass-through: function1 inputs datatype was not set to be a function.");
            // The display string comes from the port's full type through TypeStringDisplay, while
            // the data type is only the renamed base name.
            Assert.AreEqual(Util.Util.TypeStringDisplay(xpass.Op.InputPorts[0].Type), slot1.GetInputSocket().GetDataTypeDisplay(), "Pass-through: function1 inputs display type was not set to be a function.");

            // 2: value output
            var slot2 = passnode.GetSlot(1);
            Assert.AreEqual(true, slot2.HasOutputSocket(), "Pass-through: function1 did not have an output socket");
            Assert.AreEqual(slot2.GetSlotCategory(), Slot.SlotCategories.Value, "Pass-through: function1 did not have the right slot category");
            Assert.AreEqual(ViperServices.TypeRenamer.Rename("Func"), slot2.GetOutputSocket().GetDataType(), "Pass-through: function1's value output sockets datatype was not set to be a function.");
            // The value output's display string comes from the op's return type.
            Assert.AreEqual(Util.Util.TypeStringDisplay(xpass.Op.GetReturnType()), slot2.GetOutputSocket().GetDataTypeDisplay(), "Pass-through: function1 output display type was not set to be a function.");

            // 3: function output
            var slot3 = passnode.GetSlot(2);
            Assert.AreEqual(true, slot3.HasOutputSocket(), "Pass-through: function1's function output slot did not have an output socket");
            Assert.AreEqual(slot3.GetSlotCategory(), Slot.SlotCategories.Function, "Pass-through: did not have the right slot category");
            Assert.AreEqual(ViperServices.TypeRenamer.Rename("Func"), slot3.GetOutputSocket().GetDataType(), "Pass-through: function1's function output slots socket datatype was not set to be a function.");
            // For a function output, both data type and display are the renamed "Func". Unlike the
            // input slot at 459, the display is not derived from a port type.
            Assert.AreEqual(ViperServices.TypeRenamer.Rename("Func"), slot3.GetOutputSocket().GetDataTypeDisplay(), "Pass-through: function1 function output display type was not set to be a function.");
            }
            {
            // There's 1: the instance of function, 2: generic input (T), 3: value output, 4: function output
            Assert.AreEqual(4, applynode.GetSlotCount(), "Apply1 node did not have three slots");

            // 1: the instance of function, 
            var slot1 = applynode.GetSlot(0);
            Assert.AreEqual(true, slot1.HasInputSocket(), "Apply1 did not have an input socket 1");
            Assert.AreEqual(ViperServices.TypeRenamer.Rename("Func"), slot1.GetInputSocket().GetDataType(), "Apply1 input 1 datatype was not set to be a function.");
            Assert.AreEqual(Util.Util.TypeStringDisplay(xapply.Op.InputPorts[0].Type), slot1.GetInputSocket().GetDataTypeDisplay(), "Apply1 inputs display type was not set to be a function.");
            
            // 2: generic input
            var slot2 = applynode.GetSlot(1);
            Assert.AreEqual(true, slot2.HasInputSocket(), "Apply1 did not have an input socket 2");
            // A generic input reports the shared generic marker as its data type, while its
            // display string still comes from the concrete port type.
            Assert.AreEqual(Util.Util.GenericTypeString, slot2.GetInputSocket().GetDataType(), "Apply1 input 2 datatype was not set to be a " + Util.Util.GenericTypeString);
            Assert.AreEqual(Util.Util.TypeStringDisplay(xapply.Op.InputPorts[1].Type), slot2.GetInputSocket().GetDataTypeDisplay(), "Apply1 inputs display type was not set to be a function.");

            // 3: value output
            var slot3 = applynode.GetSlot(2);
            Assert.AreEqual(true, slot3.HasOutputSocket(), "Apply1 did not have an output socket");
            Assert.AreEqual(slot3.GetSlotCategory(), Slot.SlotCategories.Value, "Apply1 did not have the right slot category");
            // The value output of the apply node is also generic, so its data type is the generic
            // marker.
            Assert.AreEqual(Util.Util.GenericTypeString, slot3.GetOutputSocket().GetDataType(), "Apply1's value output sockets datatype was not set to be " + Util.Util.GenericTypeString);
            Assert.AreEqual(Util.Util.TypeStringDisplay(xapply.Op.GetReturnType()), slot3.GetOutputSocket().GetDataTypeDisplay(), "Apply1 output display type was not set to be a function.");

            // 4: function output
            var slot4 = applynode.GetSlot(3);
            Assert.AreEqual(true, slot4.HasOutputSocket(), "Apply1's function output slot did not have an output socket");
            Assert.AreEqual(slot4.GetSlotCategory(), Slot.SlotCategories.Function, "Apply1 did not have the right slot category");
            Assert.AreEqual(ViperServices.TypeRenamer.Rename("Func"), slot4.GetOutputSocket().GetDataType(), "Apply1's function output slots socket datatype was not set to be a function.");
            Assert.AreEqual(ViperServices.TypeRenamer.Rename("Func"), slot4.GetOutputSocket().GetDataTypeDisplay(), "Apply1 function output display type was not set to be a function.");
            }
        }

        /// <summary>
        /// Each node element carries its operator identifier, id, "x:y" position and "w:h" size.
        /// After loading, the node is fetched by id and checked against the parsed values and
        /// against its operator.
        /// </summary>
        [Test]
        public void TestLoadingNodesFromXml()
        {
            // operator node
            var testXmlNode = new XElement("node",
                new XAttribute("operator", "Add"),
                new XAttribute("id", 123),
                new XAttribute("position", "400:220"),
                new XAttribute("size", "150:125"),
                new XAttribute("isClosed", "1"));

            var newGom = new GraphObjectModel();
            // Loading adds the node to the given model, which accumulates every node in this test.
            // That model is later handed to TestLoadingConnectionsFromXml.
            GomSerialization.LoadNodeElement(testXmlNode, newGom, ViperContext.GlobalContext);
            var node = newGom.GetNode(123);

            Assert.IsNotNull(node);
            Assert.AreEqual(node.GetNodeId(), 123);
            // "400:220" splits into X 400 and Y 220; "150:125" gives width 150 and height 125.
            Assert.AreEqual(node.GetXPos(), 400);
            Assert.AreEqual(node.GetYPos(), 220);
            Assert.AreEqual(node.GetWidth(), 150);
            Assert.AreEqual(node.GetHeight(), 125);
            // The attribute "1" reads back as true. The next element has no isClosed attribute,
            // and its value is not asserted.
            Assert.AreEqual(node.GetIsClosed(), true);

            VerifyBasicGomNodeProperties(node, ViperContext.GlobalContext);

            // compound node
            var testXmlNode2 = new XElement("node",
                new XAttribute("operator", new ViperCompoundOutput().Identifier),
                new XAttribute("id", 145),
                new XAttribute("position", "440:200"),
                new XAttribute("size", "170:105"));

            GomSerialization.LoadNodeElement(testXmlNode2, newGom, ViperContext.GlobalContext);
            var node2 = newGom.GetNode(145);

            Assert.IsNotNull(node2);
            Assert.AreEqual(node2.GetNodeId(), 145);
            Assert.AreEqual(node2.GetXPos(), 440);
            Assert.AreEqual(node2.GetYPos(), 200);
            Assert.AreEqual(node2.GetWidth(), 170);
            Assert.AreEqual(node2.GetHeight(), 105);
            
            VerifyBasicGomNodeProperties(node2, ViperContext.GlobalContext);

            // The compound is created under this name first. The XML below refers to it only by
            // the name, and VerifyBasicGomNodeProperties at 576 requires the global context to
            // resolve it.
            var testCompound = Compound("TestLoadingNodesFromXml_Test",
                Node("Add",

                    Node("Ceiling", Input("any", "val")),
                    Constant("10")
                    )
                );

            var testXmlCompoundNode = new XElement("node",
                new XAttribute("operator", "TestLoadingNodesFromXml_Test"),
                new XAttribute("id", 999),
                new XAttribute("position", "100:300"),
                new XAttribute("size", "250:145"));

            GomSerialization.LoadNodeElement(testXmlCompoundNode, newGom, ViperContext.GlobalContext);

            var node3 = newGom.GetNode(999);

            Assert.IsNotNull(node3);
            Assert.AreEqual(node3.GetNodeId(), 999);
            Assert.AreEqual(node3.GetXPos(), 100);
            Assert.AreEqual(node3.GetYPos(), 300);
            Assert.AreEqual(node3.GetWidth(), 250);
            Assert.AreEqual(node3.GetHeight(), 145);

            VerifyBasicGomNodeProperties(node3, ViperContext.GlobalContext);

            // The identifier is taken from a constant made from 10, but the node's value comes
            // from the value attribute, as 595 checks.
            var testXmlConstNode = new XElement("node",
                new XAttribute("operator", ViperConstant.CreateConstant(10).Identifier),
                new XAttribute("id", 111),
                new XAttribute("value", "[1,2,3]"),
                new XAttribute("position", "120:320"),
                new XAttribute("size", "220:125"));

            GomSerialization.LoadNodeElement(testXmlConstNode, newGom, ViperContext.GlobalContext);

            var node4 = newGom.GetNode(111);

            Assert.IsNotNull(node4);
            Assert.AreEqual(node4.GetNodeId(), 111);
            Assert.AreEqual(node4.GetXPos(), 120);
            Assert.AreEqual(node4.GetYPos(), 320);
            Assert.AreEqual(node4.GetWidth(), 220);
            Assert.AreEqual(node4.GetHeight(), 125);
            Assert.AreEqual(node4.GetInputNodeData().GetValue(), "[1,2,3]");

            VerifyBasicGomNodeProperties(node4, ViperContext.GlobalContext);

            // Node 543 is later used as a connection source into node 123.
            var testXmlInputNode = new XElement("node",
                new XAttribute("operator", new ViperInputOp<int>().Identifier),
                new XAttribute("id", 543),
                new XAttribute("position", "123:123"),
                new XAttribute("size", "321:321"));

            GomSerialization.LoadNodeElement(testXmlInputNode, newGom, ViperContext.GlobalContext);

            var node5 = newGom.GetNode(543);

            Assert.IsNotNull(node5);
            Assert.AreEqual(node5.GetNodeId(), 543);
            Assert.AreEqual(node5.GetXPos(), 123);
            Assert.AreEqual(node5.GetYPos(), 123);
            Assert.AreEqual(node5.GetWidth(), 321);
            Assert.AreEqual(node5.GetHeight(), 321);

            VerifyBasicGomNodeProperties(node5, ViperContext.GlobalContext);

            // The string type is registered as a parameter type before the parameter operator's
            // identifier is taken and the node is loaded.
            ViperOp.RegisterTypeAsParameter<string>();
            var testParameterInputNode = new XElement("node",
                new XAttribute("operator", new ViperParameterOp<string>().Identifier),
                new XAttribute("id", 825),
                new XAttribute("position", "1234:1"),
                new XAttribute("size", "80:8"));

            GomSerialization.LoadNodeElement(testParameterInputNode, newGom, ViperContext.GlobalContext);

            var node6 = newGom.GetNode(825);

            Assert.IsNotNull(node6);
            Assert.AreEqual(node6.GetNodeId(), 825);
            Assert.AreEqual(node6.GetXPos(), 1234);
            Assert.AreEqual(node6.GetYPos(), 1);
            Assert.AreEqual(node6.GetWidth(), 80);
            Assert.AreEqual(node6.GetHeight(), 8);

            VerifyBasicGomNodeProperties(node6, ViperContext.GlobalContext);

            // group node
            var testXmlGroupNode = new XElement("node",
                new XAttribute("groupnode", "Group Node Title!"),
                new XAttribute("id", 394),
                new XAttribute("position", "720:2760"),
                new XAttribute("size", "210:155"),
                new XAttribute("bg_color", "#ff262626"),
                new XAttribute("autoFitToContent", "true"));
            // The comment and the member list are child elements, not attributes. Members are a
            // comma-separated id list.
            testXmlGroupNode.Add(new XElement("comment", "I am a comment!"));
            testXmlGroupNode.Add(new XElement("nodes", "1,2,3"));

            // As asserted below, "#ff262626" reads back as alpha 255 and 38 for each of red, green
            // and blue.
            GomSerialization.LoadNodeElement(testXmlGroupNode, newGom, ViperContext.GlobalContext);
            var groupNode1 = newGom.GetGroupNode(394);

            Assert.IsNotNull(groupNode1);
            Assert.AreEqual(groupNode1.GetNodeId(), 394);
            Assert.AreEqual(groupNode1.GetXPos(), 720);
            Assert.AreEqual(groupNode1.GetYPos(), 2760);
            Assert.AreEqual(groupNode1.GetWidth(), 210);
            Assert.AreEqual(groupNode1.GetHeight(), 155);
            Assert.AreEqual(groupNode1.GetTitle(), "Group Node Title!");
            Assert.AreEqual(groupNode1.GetComment(), "I am a comment!");
            int r, g, b, a;
            groupNode1.GetBackgroundColor(out a, out r, out g, out b);
            Assert.AreEqual(a, 255);
            Assert.AreEqual(r, 38);
            Assert.AreEqual(g, 38);
            Assert.AreEqual(b, 38);
            Assert.AreEqual(groupNode1.GetAutoFitToContent(), true);

            // Members keep the order in which they were listed: 1, 2, 3.
            Assert.AreEqual(groupNode1.GetAllContainedNodeIds().Length, 3);
            Assert.AreEqual(groupNode1.GetAllContainedNodeIds()[0], 1);
            Assert.AreEqual(groupNode1.GetAllContainedNodeIds()[1], 2);
            Assert.AreEqual(groupNode1.GetAllContainedNodeIds()[2], 3);

            // Connections are tested on this same model, because they link nodes 111, 123, 145 and
            // 543 loaded above.
            TestLoadingConnectionsFromXml(newGom);
        }

        /// <summary>
        /// Checks a loaded node against the operator its identifier names in the context. The
        /// expected slot layout is one input slot per port, followed by a value output slot and a
        /// function output slot, except for output operators.
        /// </summary>
        void VerifyBasicGomNodeProperties(Node node, IOperatorContext context)
        {
            var op = context.GetOp(node.GetOperatorIdentifier());

            Assert.IsNotNull(op);
            // The loader must have marked the node valid.
            Assert.IsTrue(node.GetValidity());
            Assert.AreEqual(node.GetOperatorIdentifier(), op.Identifier);
            Assert.AreEqual(node.GetIsOutputNode (),     op is ViperOutputBaseOp);
            Assert.AreEqual(node.GetIsConstantNode(),    op is ViperConstantBaseOp);
            Assert.AreEqual(node.GetIsInputNode (),      op is ViperInputBaseOp);
            Assert.AreEqual(node.GetIsCompound  (),      op is ViperCompound);

            // Null category, description or deprecation text on the operator must appear as an
            // empty string on the node.
            Assert.AreEqual(node.GetCategory     (),      op.Category     ?? "");
            Assert.AreEqual(node.GetDescription  (),      op.Description  ?? "");
            Assert.AreEqual(node.GetDeprecatedStatus  (), op.Deprecated);
            Assert.AreEqual(node.GetDeprecatedMessage  (), op.DeprecationMessage  ?? "");

            int inputPortCount = op.InputPorts.Length;
            // Output operators get no output slots. For an operator with two input ports, the
            // count is 4 (slots 0 and 1 are inputs, 2 is value, 3 is function); for an output
            // operator with one port, it is 1.
            bool hasOutputSlots = !(op is ViperOutputBaseOp);

            Assert.AreEqual(node.GetSlotCount(), inputPortCount + (hasOutputSlots ? 2 : 0));

            for (int i = 0; i < inputPortCount; ++i)
            {
                var slot = node.GetSlot(i);
                Assert.IsNotNull(slot);
                Assert.IsTrue(slot.HasInputSocket());
                Assert.IsFalse(slot.HasOutputSocket());
                // Each input slot's UI name must equal its port name.
                Assert.AreEqual(slot.GetSlotUiName(), op.InputPorts[i].Name);
            }

            if (hasOutputSlots)
            {
                // Output slots are found by category, and their index must follow directly after
                // the inputs.
                var valueSlot = node.GetSlotByCategory(Slot.SlotCategories.Value);
                Assert.IsNotNull(valueSlot);
                Assert.AreEqual(valueSlot.GetSlotIndex(), inputPortCount);
                Assert.IsFalse(valueSlot.HasInputSocket());
                Assert.IsTrue(valueSlot.HasOutputSocket());

                var funcSlot = node.GetSlotByCategory(Slot.SlotCategories.Function);
                Assert.IsNotNull(funcSlot);
                Assert.AreEqual(funcSlot.GetSlotIndex(), inputPortCount + 1);
                Assert.IsFalse(funcSlot.HasInputSocket());
                Assert.IsTrue(funcSlot.HasOutputSocket());
            }
        }

        /// <summary>
        /// Loads three connection elements into the model, checks that the model holds exactly
        /// those three, then removes them. Each tuple is (source node, source port, destination
        /// node, destination port).
        /// </summary>
        void TestLoadingConnectionsFromXml(GraphObjectModel graph)
        {
            var connectionsToAdd = new List<Tuple<long, int, long, int>>();
            // A source port of 0 means the source's value output and 1 its function output; this
            // is not a slot index. The destination port is the destination's slot index.
            connectionsToAdd.Add(new Tuple<long, int, long, int>(111, 0, 123, 0));
            connectionsToAdd.Add(new Tuple<long, int, long, int>(543, 0, 123, 1));
            // This links node 123's function output into input 0 of the compound output node 145.
            connectionsToAdd.Add(new Tuple<long, int, long, int>(123, 1, 145, 0));


            var connectionXml = new List<XElement>();
            foreach (var c in connectionsToAdd)
            {
                connectionXml.Add(new XElement("connection",
                    new XAttribute("sourcenode", c.Item1.ToString()),
                    new XAttribute("sourceport", c.Item2.ToString()),
                    new XAttribute("destnode", c.Item3.ToString()),
                    new XAttribute("destport", c.Item4.ToString())));
            }

            foreach (var conn in connectionXml)
            {
                // Each element is loaded on its own into the model that already holds the nodes.
                GomSerialization.LoadConnectionElement(conn, graph);
            }

            // This query is lazy and is enumerated only once, by the loop at 750. Connections are
            // removed later, over connectionLists, so the model is not changed while the query
            // runs.
            var connectionIds = graph.GetConnections().Select(c => c.GetId());

            var connectionLists = new Dictionary<Tuple<long, int, long, int>, Guid>();

            foreach (var connId in connectionIds)
            {
                var conn = graph.GetConnection(connId);

                var nodeId = conn.GetSourceSocket().NodeId;
                // The source port is recovered from the slot's category, reversing the loader's
                // mapping. Any category other than value or function gives -1, which matches no
                // expected tuple and fails at 780.
                var slotCategory = graph.GetNode(nodeId).GetSlot(conn.GetSourceSocket().SlotIndex).GetSlotCategory();
                int slotCategoryInt = -1;
                if (slotCategory == Slot.SlotCategories.Value)
                {
                    slotCategoryInt = 0;
                }
                else if (slotCategory == Slot.SlotCategories.Function)
                {
                    slotCategoryInt = 1;
                }

                var connSourceNode = nodeId;
                var connSourcePort = slotCategoryInt;

                var connDestNode = conn.GetDestinationSocket().NodeId;
                var connDestPort = conn.GetDestinationSocket().SlotIndex;

                // Tuple compares by value, so Contains and the dictionary key match on the four
                // numbers. A second connection with the same tuple would make Add throw.
                var t = new Tuple<long, int, long, int>(connSourceNode, connSourcePort, connDestNode, connDestPort);

                if (connectionsToAdd.Contains(t))
                {
                    connectionLists.Add(t, conn.GetId());
                }
                else
                {
                    Assert.Fail("Connection was not found");
                }
            }

            // The check in the other direction: every expected tuple must have been matched.
            // Together with the loop above, this shows the model holds exactly these three
            // connections.
            foreach (var cta in connectionsToAdd)
            {
                if (!connectionLists.ContainsKey(cta))
                {
                    Assert.Fail("Graph was missing a connections: " + cta.ToString());
                }
            }

            // Removal goes through the stored ids and leaves the model with its nodes and groups
            // but without the connections added here.
            foreach (var c in connectionLists)
            {
                var conn = graph.GetConnection(c.Value);
                graph.RemoveConnection(conn);
            }
        }
    }
}
