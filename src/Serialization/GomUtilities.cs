/*
 * Converts between the editor's graph object model (GraphObjectModel with Node, Slot, Socket and
 * Connection) and the engine's ViperGraph, in both directions. Both directions rely on one slot
 * layout: input slots take indices 0 to n-1, and the value and function output slots follow them.
 * GomToViperGraph creates nodes through CreateViperNode and then wires connections by source slot
 * category. ViperGraphToGom builds nodes through ViperNodeToGomNode and UpdateGomNodeWithOp, then
 * rebuilds connections from each ViperNode's inputs.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Linq;
using Microsoft.Xna.Framework;

namespace ViperEngine.Serialization
{
    public static class GomUtilities
    {
        /// <summary>
        /// Places the value output slot and then the function output slot at the current slot
        /// count, so the function slot sits one index above the value slot; any input slots must be
        /// added before this is called.
        /// </summary>
        public static void SetupNodeOutputSlots(Node node) {
            var valueSlot = new Slot(Slot.SlotCategories.Value);
            valueSlot.SetOutputSocket(new Socket());
            var functionSlot = new Slot(Slot.SlotCategories.Function);
            functionSlot.SetOutputSocket(new Socket());

            node.SetSlot(valueSlot, node.GetSlotCount());
            node.SetSlot(functionSlot, node.GetSlotCount());
        }

        /// <summary>
        /// Each name gets a slot at the index matching its position in inputNames, with an input
        /// socket and that name as its UI label; an empty array adds nothing.
        /// </summary>
        public static void SetupNodeInputSlots(Node node, string[] inputNames) {
            for (int index = 0; index < inputNames.Length; index++) {
                var inputSlot = new Slot(Slot.SlotCategories.None);
                var inputSocket = new Socket();
                inputSlot.SetInputSocket(inputSocket);

                node.SetSlot(inputSlot, index);
                string inputName = inputNames[index];
                inputSlot.SetSlotUiName(inputName);
            }
        }

        /// <summary>
        /// Copies the op's metadata onto the node and builds slots by op kind: input and constant
        /// nodes get only output slots, output nodes only input slots, and every other op, compound
        /// or not, gets inputs followed by outputs.
        /// </summary>
        public static void UpdateGomNodeWithOp(this Node node, ViperOp op) {

            node.SetOperatorIdentifier(op.Identifier);
            node.SetOperatorDisplayName(op.DisplayName);
            node.SetCategory(op.Category);
            node.SetDescription(op.Description);
            node.SetDeprecatedStatus(op.Deprecated);
            node.SetDeprecatedMessage(op.DeprecationMessage);

            if (op is ViperInputBaseOp) {
                node.SetIsInputNode(true);
                SetupNodeOutputSlots(node);
            } else if (op is ViperOutputBaseOp) {
                node.SetIsOutputNode(true);
                SetupNodeInputSlots(node, op.InputPorts.Select(vp => vp.Name).ToArray());
                // Reads InputPorts[0] directly, so an output op must declare at least one input
                // port.
                node.GetSlot(0).SetSlotUiName(op.InputPorts[0].Name);
            } else if (op is ViperConstantOp) {
                node.SetIsConstantNode(true);
                SetupNodeOutputSlots(node);
            } else {
                if (op is ViperCompound) {
                    node.SetIsCompound(true);
                }
                SetupNodeInputSlots(node, op.InputPorts.Select(vp => vp.Name).ToArray());
                SetupNodeOutputSlots(node);
            }
            node.SetValidity(true);
        }


        /// <summary>
        /// Works in two passes: every node is created and keyed by its model id, then connections
        /// are wired. Nodes whose op the context lacks are skipped, and any connection touching a
        /// skipped node is dropped.
        /// </summary>
        public static ViperGraph GomToViperGraph(this GraphObjectModel g, IOperatorContext context) {

            var nodeDict = new Dictionary<long, ViperNode>();
            foreach (KeyValuePair<long, Node> entry in g.Nodes) {
                Node n = entry.Value;
                long nodeId = entry.Key;

                ViperNode vp = CreateViperNode(n, context);
                if (vp != null) {
                    nodeDict[nodeId] = vp;
                }
            }

            foreach (Connection c in g.GetConnections()) {
                Socket source = c.GetSourceSocket();
                Socket destination = c.GetDestinationSocket();

                if (nodeDict.ContainsKey(source.NodeId) && nodeDict.ContainsKey(destination.NodeId)) {
                    ViperNode sourceVpNode = nodeDict[source.NodeId];
                    ViperNode destinationVpNode = nodeDict[destination.NodeId];

                    Node sourceNode = g.GetNode(source.NodeId);
                    Slot sourceSlot = sourceNode.GetSlot(source.SlotIndex);
                    // The source slot's category picks the link kind, and a source slot of any
                    // other category creates no link; the destination slot index is used directly
                    // as the input port index.
                    if (sourceSlot.GetSlotCategory() == Slot.SlotCategories.Value) {
                        destinationVpNode.ConnectValue(sourceVpNode, destination.SlotIndex, false);
                    } else if (sourceSlot.GetSlotCategory() == Slot.SlotCategories.Function) {
                        destinationVpNode.ConnectFunction(sourceVpNode, destination.SlotIndex);
                    }
                }
            }

            // Only the first output node in the dictionary's enumeration becomes the graph output;
            // with none, the output node is null.
            var outputNodes = nodeDict.Values.Where(n => n.Op is ViperOutputBaseOp).ToArray();
            ViperNode outputVpNode = null;
            if (outputNodes.Length >= 1) {
                outputVpNode = outputNodes[0];
            }

            string graphIdentifierStr = g.GetGraphClassId();
            // An empty class id falls back to new Guid(), but a non-empty string that is not a
            // valid GUID makes Guid.Parse throw; ViperGraphToGom writes graph.ContentId back into
            // this field.
            Guid graphClassId = graphIdentifierStr != "" ? Guid.Parse(graphIdentifierStr) : new Guid();
            string contentIdentifierStr = g.GetGraphIdentifier();

            var vipG = new ViperGraph(outputVpNode, nodeDict.Values, contentIdentifierStr, graphClassId);

            Version version = null;
            // A missing or malformed version becomes new Version(), which is 0.0, so loading does
            // not fail.
            if (!Version.TryParse(g.GetGraphVersion(), out version)) {
                version = new Version();       
            }
            vipG.Version = version;

            // When the unique GUID does not parse, GraphVersionGuid keeps the value the ViperGraph
            // constructor gave it.
            if (Guid.TryParse(g.GetGraphUniqueGuid(), out Guid result)) {
                vipG.GraphVersionGuid = result;
            }

            vipG.DisplayName = g.GetGraphDisplayName();
            vipG.Category = g.GetCategory();
            vipG.CustomUI = g.GetCustomUi();
            vipG.IsSimulationGraph = g.GetIsSimulationGraph();
            vipG.AddGraphEditorRollout = g.GetGraphEditorButtonUi();
            return vipG;
        }


        /// <summary>
        /// Returns null only for a non-constant node whose op the context lacks; constant nodes are
        /// rebuilt from their stored value string without consulting the context.
        /// </summary>
        private static ViperNode CreateViperNode(Node n, IOperatorContext context)
        {
            string opName = n.GetOperatorIdentifier();
            long nodeId = n.GetNodeId();
            ViperNode vp = null;
            if (n.GetIsConstantNode()) {
                vp = ViperConstant.Parse(n.GetInputNodeData().GetValue());
            } else {
                if (!context.HasOp(opName)) {
                    return null;
                }
                vp = context.GetOp(opName).Instance();
            }
            vp.Id = nodeId;

            // Implicit parameter ops get no input data. Other input ops get their name, and only
            // parameter ops also get default, range and unit settings.
            if ((!(vp.Op is ViperImplicitParameterBaseOp)) && vp.Op is ViperInputBaseOp) {
                var vpInputNode = vp as ViperInputNode;
                if (vpInputNode != null) {
                    InputNodeData inputNodeData = n.GetInputNodeData();
                    vpInputNode.InputName = inputNodeData.GetName();
                    if (vp.Op is ViperParameterBaseOp) {
                        vpInputNode.DefaultValue = inputNodeData.GetValue();
                        vpInputNode.MinValue = inputNodeData.GetMin();
                        vpInputNode.MaxValue = inputNodeData.GetMax();
                        vpInputNode.SystemUnits = inputNodeData.GetUseSystemUnits();
                    }
                }
            }
            return vp;
        }

        /// <summary>
        /// All nodes are added before any connection, so GetNode can find both ends of each
        /// connection by id.
        /// </summary>
        public static GraphObjectModel ViperGraphToGom(ViperGraph graph) {
            var g = new GraphObjectModel();

            g.SetGraphClassId(graph.ContentId.ToString());
            g.SetGraphIdentifier(graph.Identifier);
            g.SetGraphDisplayName(graph.DisplayName);
            g.SetGraphVersion(graph.Version.ToString());
            g.SetGraphUniqueGuid(graph.GraphVersionGuid.ToString());

            g.SetCategory(graph.Category);
            g.SetCustomUi(graph.CustomUI);
            g.SetIsSimulationGraph(graph.IsSimulationGraph);
            g.SetGraphEditorButtonUi(graph.AddGraphEditorRollout);

            foreach (var vpn in graph.Nodes) {
                Node gomNode = ViperNodeToGomNode(vpn);
                g.AddNode(gomNode);
            }

            foreach (var vpn in graph.Nodes) {
                foreach (var input in vpn.Inputs) {
                    if (input != null) {
                        long sourceNodeId = input.Source.Node.Id;
                        long destinationNodeId = input.Destination.Node.Id;
                        // AsValue selects the value output (offset 0) or the function output
                        // (offset 1). For example, a source node with 3 inputs has its value
                        // output at slot 3 and its function output at slot 4.
                        int sourceSlotIndex = input.AsValue ? 0 : 1;
                        int destinationSlotIndex = input.Destination.Port.Index;

                        ViperNode sourceVpNode = input.Source.Node;
                        int outputIndex = sourceVpNode.Inputs.Length + sourceSlotIndex;
                        Socket outputSocket = g.GetNode(sourceNodeId).GetSlot(outputIndex).GetOutputSocket();
                        Socket inputSocket = g.GetNode(destinationNodeId).GetSlot(destinationSlotIndex).GetInputSocket();

                        var connection = new Connection(outputSocket, inputSocket);
                        g.AddConnection(connection);
                    }
                }
            }

            return g;
        }

        /// <summary>
        /// Constant ops store their value as a string, which CreateViperNode later passes to
        /// ViperConstant.Parse; input nodes store their name, range, default value and unit flag.
        /// </summary>
        private static Node ViperNodeToGomNode(ViperNode n) {
            ViperOp op = n.Op;
            var gomNode = new Node();
            UpdateGomNodeWithOp(gomNode, op);

            gomNode.SetNodeId(n.Id);
            if (op is ViperConstantBaseOp) {
                InputNodeData gomNodeData = gomNode.GetInputNodeData();
                var castConstantOp = (ViperConstantBaseOp)op;
                gomNodeData.SetValue(ViperConstant.ConstantOperatorValueToString(castConstantOp));
            } else if (n is ViperInputNode) {
                var castInput = (ViperInputNode)n;
                InputNodeData gomNodeData = gomNode.GetInputNodeData();

                gomNodeData.SetName(castInput.InputName);
                gomNodeData.SetMin(castInput.MinValue);
                gomNodeData.SetMax(castInput.MaxValue);
                gomNodeData.SetValue(castInput.DefaultValue);
                gomNodeData.SetUseSystemUnits(castInput.SystemUnits);
            }
            return gomNode;
        }

        /// <summary>
        /// Uses the same offsets as ViperGraphToGom: 1 for a function slot and 0 for a value slot.
        /// A missing connection, a missing source node or a slot of another category also gives 0.
        /// </summary>
        public static int GetConnectionSourceSlotIndex(GraphObjectModel gom, Guid conGuid) {
            int index = 0;
            Connection connection = gom.GetConnection(conGuid);
            if(connection == null) {
                return index;
            }
            long sourceNodeId = connection.GetSourceSocket().NodeId;
            Node sourceNode = gom.GetNode(sourceNodeId);
            if (sourceNode != null) {
                string connectionSourceType = sourceNode.GetSlot(connection.GetSourceSocket().SlotIndex).GetSlotCategory();
                if (connectionSourceType == Slot.SlotCategories.Value) {
                    index = 0;
                } else if (connectionSourceType == Slot.SlotCategories.Function) {
                    index = 1;
                }
            }
            return index;
        }
    }
}
