using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using Autodesk.Sequences;
using ViperEngine.Resources;
using ViperEngine.Util;

namespace ViperEngine
{
    /// <summary>
    /// Holds a copy of a node graph. Functions and transformations run at most once, and after
    /// that, input order and functions must not be recomputed.
    /// </summary>
    public class ViperGraph
    {

        bool _transformed = false;
        public System.Version Version = new System.Version(0, 0, 0);

        /// <summary>
        /// Creates a new graph. 
        /// </summary>
        /// <param name="rootNode">The nodes must all have been built w.r.t. the parameters and implicit parameters contained in the
        /// graph that this root belongs to.</param>
        public ViperGraph(ViperNode rootNode, IEnumerable<ViperNode> nodes, string identifier, Guid identifierGuid)
        {
            // Copy the graph
            var oldToNewNodes = new Dictionary<ViperNode, ViperNode>();
            // All nodes clone into one shared map, so connections can be rebuilt against the
            // copies. Nodes is taken from the map's values.
            foreach (var node in nodes)
            {
                node.CloneGraph(oldToNewNodes);
            }
            Nodes = oldToNewNodes.Values;

            if (rootNode != null)
            {
                // The root must be among the cloned nodes, or the indexer throws
                // KeyNotFoundException.
                RootNode = oldToNewNodes[rootNode];
            }

            ContentId = identifierGuid;
            Identifier = identifier;

            CollectDependencies();

            // Inputs are numbered here, before any transformation, because ComputeInputNodeOrder
            // throws once the graph is transformed.
            ComputeInputNodeOrder();

            ResolveMappedGraphConnections();
        }

        public ViperGraph(ViperNode rootNode)
            : this(rootNode, rootNode.NodeTree, "untitled", Guid.NewGuid())
        {
        }

        public ViperGraph(ViperNode rootNode, IEnumerable<ViperNode> nodes)
            : this(rootNode, nodes, "untitled", Guid.NewGuid())
        {
        }

        public Guid ContentId { get; private set; }

        public Guid GraphVersionGuid { get; set; }

        public string Identifier { get; private set; }

        string _displayName = "";
        /// <summary>
        /// An empty display name falls back to Identifier, and setting "" restores that fallback. A
        /// null value is returned as null, not as the identifier.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (_displayName == "")
                {
                    return Identifier;
                }
                return _displayName;
            }
            set
            {
                _displayName = value;
            }
        }

        public ViperNode RootNode { get; private set; }

        #region Properties

        /// <summary>
        /// Only valid for Compounds. This puts the compound in a different category/folder than the rest.
        /// </summary>
        public string Category { get; set; }

        public string CustomUI { get; set; }

        /// <summary>
        /// A simulator graph is for runtime states, and cannot be exposed nor presented
        /// </summary>
        public bool IsSimulationGraph { get; set; }

        /// <summary>
        /// True is a Rhino "Edit" rollout will be added to the UI, in the graph editor, for this graph (different from graph metadata edit).
        /// </summary>
        public bool AddGraphEditorRollout { get; set; }

        /// <summary>
        /// In topological order. 
        /// </summary>
        public IEnumerable<ViperNode> Nodes { get; set; }

        /// <summary>
        /// The highest in the dependency tree. Any dependents have been flattened in a list-of-lists, all unique.
        /// </summary>
        /// <value>The dependents.</value>
        List<ViperCompound> _dependencies = new List<ViperCompound>();
        public IArray<ViperCompound> Dependencies
        {
            get
            {
                return _dependencies.ToIArray();
            }
        }

        /// <summary>
        /// Null when there is no root. If the root is an output node with input 0 connected, this
        /// is that input's source; otherwise it is the root itself.
        /// </summary>
        public ViperNode ValueNode // The node we want the value of.  Usually this'll be the node before Output node.
        {
            get
            {
                var root = RootNode;

                if (root == null)
                {
                    return null;
                }

                // For the out signature and weed seeding tools, return the node prior to the Output node. 
                // For procedural texture, stipple, return the RootNode.
                return root.Op is ViperOutputBaseOp && root.Inputs[0] != null ? root.Inputs[0].Source.Node : root;
            }
        }

        /// <summary>
        /// Flattens the compounds used directly, plus each one's own dependencies, into a list that
        /// is unique by Identifier. The first compound seen with a given identifier wins.
        /// </summary>
        void CollectDependencies()
        {
            // Go through the graph, find all Compounds, and enqueue their graphs.
            _dependencies.Clear();
            var allCompounds = Nodes.Select(x => x.Op).OfType<ViperCompound>().Distinct().ToArray();
            var compoundsDictionary = new Dictionary<string, ViperCompound>();
            foreach (var comp in allCompounds)
            {
                if (!compoundsDictionary.ContainsKey(comp.Identifier))
                {
                    compoundsDictionary.Add(comp.Identifier, comp);
                }
            }

            // Each compound graph already holds its own flattened list, so this one level reaches
            // every depth.
            foreach (var compoundList in allCompounds.Select(c => c.Graph.Dependencies))
            {
                compoundList.ForEach(c =>
                {
                    if (!compoundsDictionary.ContainsKey(c.Identifier))
                    {
                        compoundsDictionary.Add(c.Identifier, c);
                    }
                });
            }
            _dependencies = compoundsDictionary.Values.ToList();
        }

        /// <summary>
        /// For Tools' .Net wrapper class to use.
        /// </summary>
        public MethodInfo GetGraphMethodAsCompound()
        {
            var typeResolver = new ViperGraphTypeResolver(ValueNode, false);
            return typeResolver.GraphMethodInfoForCompound;
        }

        /// <summary>
        /// Two graphs are equal when their root node trees compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as ViperGraph;
            if (other == null)
            {
                return false;
            }

            return RootNode.AreGraphsEqual(other.RootNode);
        }

        public override int GetHashCode()
        {
            return RootNode.GetHashCode();
        }

        /// <summary>
        /// This constructs InputNodes property -- a cache on
        /// each graph instance -- by combining all the unique
        /// graph-input destination nodes from the children of this graph
        /// and storing them as a flat list.
        /// </summary>
        /// <value>The input nodes.</value>
        public ViperInputNode[] InputNodes
        {
            // Renumbers only when some input still has InterfaceIndex -1. This throws if it
            // happens after transformation.
            get
            {
                // If we haven't computed this, or if we have, then we should still validate them
                var needs = RootNode.GraphInputNodes.Any(i => i.InterfaceIndex == -1);

                // compute the input node order, if it hasn't been already
                if (needs)
                {
                    ComputeInputNodeOrder();
                }

                return RootNode.GraphInputNodes.ToArray();
            }
        }

        private void ComputeInputNodeOrder()
        {
            if (RootNode == null)
            {
                return;
            }

            if (GraphHasBeenProcessed())
            {
                throw new Exception("The graph has been transformed before we comepute the input order!");
            }

            // Indices follow the enumeration order of GraphInputNodes, so three inputs get 0, 1
            // and 2.
            var index = 0;
            foreach (var i in RootNode.GraphInputNodes)
            {
                i.InterfaceIndex = index++;
            }
        }

        public IEnumerable<ViperNode> NodeTree => RootNode.NodeTree;

        public IEnumerable<ViperOp> UsedOps => NodeTree.Select(n => n.Op).Distinct();

        #endregion

        /// <summary>
        /// Returns a clone of the value node tree with every compound inlined. Compound inputs
        /// become pass-through nodes. A caller's map arrives already seeded with the nested graph's
        /// input nodes mapped to those pass-throughs, so they are not cloned again.
        /// </summary>
        public ViperNode ExpandCompounds(ViperNode parent = null, Dictionary<ViperNode, ViperNode> oldToNewNodes = null)
        {
            // Must run before cloning, because BackpatchFunctions copies each old node's computed
            // function.
            ProcessGraphTransformations();
            oldToNewNodes = oldToNewNodes ?? new Dictionary<ViperNode, ViperNode>();
            var inputReplacementsFromIndices = new Dictionary<ViperNode, List<ViperNode>>();
            foreach (var viperNode in ValueNode.NodeTree)
            {
                // Clone node if not already encountered
                if (!oldToNewNodes.ContainsKey(viperNode))
                {
                    if (viperNode.Op is ViperCompound compoundOp)
                    {
                        var inputNodes = compoundOp.InputNodes;

                        // The list keeps input order, so a compound port index picks its
                        // pass-through. For example, port 2 maps to the third input's
                        // pass-through.
                        var inputReplacements = inputNodes.ToDictionary(x => (ViperNode)x, x => x.ToPassThroughNode());
                        inputReplacementsFromIndices.Add(viperNode, inputNodes.Select(x => inputReplacements[x]).ToList());

                        // Expand compound with replacements
                        ViperNode resultNode = compoundOp.Graph.ExpandCompounds(viperNode, inputReplacements);

                        oldToNewNodes.Add(viperNode, resultNode);
                    }
                    else
                    {
                        var resultNode = viperNode.Clone();
                        if (parent != null)
                        {
                            // Nodes inside an inlined compound take the compound node's path.
                            resultNode.UpdatePath(parent);
                        }
                        oldToNewNodes.Add(viperNode, resultNode);
                    }
                }
            }

            // Clone the connections
            foreach (var oldNewNodePair in oldToNewNodes)
            {
                var oldNode = oldNewNodePair.Key;
                var newNode = oldNewNodePair.Value;

                for (var i = 0; i < oldNode.Inputs.Length; i++)
                {
                    if (oldNode.Inputs[i] != null)
                    {
                        var copySourceNode = oldToNewNodes[oldNode.Inputs[i].Source.Node];
                        var sourceConnectionPort = oldNode.Inputs[i].Source.Port;
                        var destConnectionPort = oldNode.Inputs[i].Destination.Port;

                        if (oldNode.Op is ViperCompound)
                        {
                            // We connect the copySourceNode to the pass-through in front of the output port of the compound
                            var copyDestNode = inputReplacementsFromIndices[oldNode][destConnectionPort.Index];
                            // A pass-through takes its value at input port 0.
                            destConnectionPort = copyDestNode.Op.InputPorts[0];

                            var newConnection = new ViperConnection(copySourceNode, sourceConnectionPort, copyDestNode, destConnectionPort);
                            copyDestNode.Inputs[0] = newConnection;
                        }
                        else
                        {
                            var newConnection = new ViperConnection(copySourceNode, sourceConnectionPort, newNode, destConnectionPort);
                            newNode.Inputs[i] = newConnection;
                        }
                    }
                }
            }

            // Runs after connections exist, so each new function refers to cloned nodes.
            BackpatchFunctions(oldToNewNodes, inputReplacementsFromIndices);

            return oldToNewNodes[ValueNode];
        }

        /// <summary>
        /// Only nodes that had a computed function get a new one, and argument indices are kept.
        /// </summary>
        private static void BackpatchFunctions(Dictionary<ViperNode, ViperNode> oldToNewNodes, Dictionary<ViperNode, List<ViperNode>> inputReplacementsFromIndices)
        {
            foreach (var oldNewNodePair in oldToNewNodes)
            {
                var oldNode = oldNewNodePair.Key;
                var newNode = oldNewNodePair.Value;

                if (oldNode.HasComputedFunction)
                {
                    var oldFunction = oldNode.Function;

                    // Replaces the node with the functions
                    var updatedFunction = new ViperFunction(oldToNewNodes, inputReplacementsFromIndices, oldFunction, newNode);
                    newNode.ReplaceFunction(updatedFunction);
                }

                // Since were constructing a new function(tree) we don't need to remove connections to
                // the nodes which were serving as the embeded function argument
            }
        }

        /// <summary>
        /// Throws on the first failed check, in this order: identifier, root, output root, value
        /// node, open inputs, duplicate input names. Compounds allow only non-parameter inputs, at
        /// most 16. Tools allow only parameter inputs and must compile to a lambda.
        /// </summary>
        public void Validate(bool isCompound)
        {
            if (string.IsNullOrEmpty(Identifier))
            {
                if (isCompound)
                {
                    throw new Exception(Resource.InvalidGraphIdentifierCompound);
                }
                else
                {
                    throw new Exception(Resource.InvalidGraphIdentifierTool);
                }
            }

            if (RootNode == null)
            {
                throw new Exception(Resource.RootNodeIsNull);
            }

            if (!(RootNode.Op is ViperOutputBaseOp))
            {
                throw new Exception(Resource.RootNodeIsNotOutput);
            }

            if (ValueNode == null)
            {
                throw new Exception(Resource.ValueNodeIsNull);
            }

            if (RootNode.GraphHasUnconnectedInputs)
            {
                throw new Exception(Resource.GraphMissingConnections);
            }

            var inputNames = new HashSet<string>();
            var inputNodes = RootNode.GraphInputNodes;
            foreach (var i in inputNodes)
            {
                // Names are compared exactly, and the first repeated name is reported.
                if (inputNames.Contains(i.InputName))
                {
                    throw new Exception(string.Format(Resource.DuplicatedInputName, i.InputName));
                }
                else
                {
                    inputNames.Add(i.InputName);
                }
            }

            // Unique to [Compound] graphs: No input parameter nodes are allowed.  Rhino will error if we call ToGraph() here.
            if (isCompound)
            {
                new ViperCompound(this);

                if (inputNodes.Any(n => n.Op is ViperParameterBaseOp || n.Op is ViperImplicitParameterBaseOp))
                {
                    throw new Exception(Resource.CompoundsCannotContainParameters);
                }

                if (inputNodes.Count > 16)
                {
                    throw new Exception(string.Format(Resource.TooManyInputParameters, 16));
                }
            }
            else
            {
                // Unique to TOOL graphs: No compounds (Input nodes) are allowed. Resolved parameter nodes are allowed.
                if (inputNodes.Any(n => !(n.Op is ViperParameterBaseOp) && !(n.Op is ViperImplicitParameterBaseOp)))
                {
                    throw new Exception(Resource.NonCompoundInputNodesMustBeParameters);
                }

                // turn the nodes into their fat node. (we want the ViperImageSignatureOp, not the ViperPatternSignatureNodeOp)
                var lambda = ViperCompiler.BuildLambda(this);

                if (lambda == null)
                {
                    throw new Exception(Resource.FailedtoCreateLambda);
                }

                var lambdaoutput = Util.Util.TypeStringDisplay(lambda.ReturnType);
                var nodeValueType = Util.Util.TypeStringDisplay(RootNode.ParameterTypesRawOperator[0]);
                // A generic root type accepts any return type. Types are compared by their display
                // strings.
                if (nodeValueType != Util.Util.GenericTypeString)
                {
                    if (lambdaoutput != nodeValueType)
                    {
                        throw new Exception(string.Format(Resource.TypesDoNotMatch, '\"' + ValueNode.Op.Identifier + "\":" + lambdaoutput, '\"' + RootNode.Op.Identifier + "\":" + nodeValueType));
                    }
                }
            }
        }

        public void GetDeprecatedOperatorMessages(StringBuilder messageLog)
        {
            foreach (var node in RootNode.NodeTree)
            {
                if (node.Op.Deprecated)
                {
                    if (node.Op is ViperCompound)
                    {
                        if ((node.Op as ViperCompound).IsUserDeprecated())
                        {
                            messageLog.AppendLine(string.Format(Resource.DeprecatedCompoundMessage, node.Op.Category,
                                                                node.Op.Identifier, node.Op.DeprecationMessage));
                        }
                        else
                        {
                            messageLog.AppendLine(string.Format(Resource.ContainsDeprecatedNodeMessage, node.Op.Category,
                                                                node.Op.Identifier));
                        }
                    }
                    else
                    {
                        messageLog.AppendLine(string.Format(Resource.DeprecatedNodeMessage, node.Op.Category,
                                                            node.Op.Identifier, node.Op.DeprecationMessage));
                    }
                }
            }
        }

        public void ResolveMappedGraphConnections()
        {
            MappedConnectionsResolver.ResolveNodes(Nodes.ToArray());
        }

        public void ProcessGraphTransformations()
        {
            // Runs once. Functions are computed before the transform because ComputeGraphFunctions
            // throws once _transformed is set.
            if (_transformed)
            {
                return;
            }

            ComputeGraphFunctions();
            MappedConnectionGraphTransformer.TransformGraph(this);
            _transformed = true;
        }

        public void ComputeGraphFunctions()
        {
            if (GraphHasBeenProcessed())
            {
                throw new Exception("The graph has been transformed before we compute the functions!");
            }
            ValueNode.ComputeFunctions(null);
        }

        public bool GraphHasBeenProcessed()
        {
            // Once we start transforming the graph, we shouldn't update the functions
            return _transformed;
        }

    }
}
