using Autodesk.Sequences;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System;
using ViperEngine.Serialization;
using ViperEngine.Util;

namespace ViperEngine
{
    /// <summary>
    /// An operator whose body is a saved graph. The graph's root must be a ViperCompoundOutput, and
    /// its Input nodes correspond one-to-one, in order, to this operator's input ports.
    /// </summary>
    public class ViperCompound : ViperOp
    {
        public readonly ViperGraph Graph;
        public string LoadingFileName;
        private bool _userDeprecated;

        public ViperNode ValueNode => Graph.ValueNode; // This is the node corresponding to the "Value&" node in the graph.
        public ViperInputNode[] InputNodes => Graph.InputNodes; // These are the nodes corresponding to the "Input&" nodes in the graph.

        public Guid CompoundGuid => Graph.ContentId;
        public Guid CompoundGraphVersionGuid => Graph.GraphVersionGuid;
        
        public System.Version Version => Graph.Version;

        public override string DisplayName
        {
            get
            {
                string displayName = "";
                if (Graph != null)
                {
                    displayName = Graph.DisplayName;
                }

                // Only an empty name falls back to Identifier. A null name from the graph is
                // returned as it is.
                if (displayName == "")
                {
                    displayName = Identifier;
                }

                return displayName;
            }
            set
            {
                if (Graph != null)
                {
                    Graph.DisplayName = value;
                }
            }
        }

        public override string Category
        {
            get
            {
                string category = "";
                if (Graph != null)
                {
                    category = Graph.Category;
                }

                if (string.IsNullOrEmpty(category))
                {
                    category = "Compounds"; // Default
                }

                return category;
            }
            set
            {
                if (Graph != null)
                {
                    Graph.Category = value;
                }
            }
        }

        public override bool Deprecated
        {
            // This is not sufficent to determine whether a Compound is deprecated.
            // The graph at the root of the network also needs to be taken into account.
            get { return _userDeprecated; }
            set { _userDeprecated = value; }
        }

        // This should be called if the user or unit test wants to know if the graph was explicitly marked deprecated,
        // independent of whether the network annotations has inherited the deprecation from the root graph.
        public bool IsUserDeprecated()
        {
            return _userDeprecated;
        }

        /// <summary>
        /// Each call wraps the node in a new graph with a fresh Guid, so two compounds built from
        /// the same node never count as equivalent in IsEquivalentCompound.
        /// </summary>
        public ViperCompound(string identifier, ViperNode node)
            : this(new ViperGraph(node, node.NodeTree, identifier, Guid.NewGuid()))
        {

        }

        public ViperCompound(ViperGraph graph)
            : base(graph.Identifier, graph.GetGraphMethodAsCompound())
        {
            Graph = graph;   // We keep this around, for debugging purposes

            // Patch-up the InputPort names.
            string[] inputNames = Graph.InputNodes.ToIArray().Select(p => p.InputName).ToArray();
            // The renaming loop below pairs the i-th Input node with the i-th input port. It is
            // only valid when the counts match and both follow the same order.
            if (inputNames.Length != InputPorts.Length)
            {
                throw new Exception(Resources.Resource.NumberOfParametersAndInputPortsDoNotMatch);
            }
            for (int i = 0; i < InputPorts.Length; i++)
            {
                InputPorts[i].Name = inputNames[i];
            }
        }

        public Delegate Compile()
        {
            return ViperCompiler.CompileToDelegate(Graph);
        }

        /// <summary>
        /// creates a ViperCompound from a GraphXML
        /// </summary>
        /// <param name="graphXml">The serialized version of the Compound</param>
        /// <param name="context">A current OpContext that will resolve Op identifiers</param>
        /// <returns></returns>
        public static ViperCompound Load(GraphXML graphXml, IOperatorContext context)
        {
            // All model errors are reported together, one per line, before the graph is converted.
            // Metadata is assigned in the initializer, after the constructor has already renamed
            // the ports.
            GraphObjectModel gom = new GraphObjectModel();
            GomSerialization.LoadGraphObjectModelFromXElement(gom, graphXml, context);

            if (gom.GetErrorCount() > 0)
            {
                throw new Exception(string.Join("\n", gom.GetErrorList()));
            }

            ViperGraph viperGraph = gom.GomToViperGraph(context);

            // Does this graph meet the requirements of a Compound
            if (!(viperGraph.RootNode.Op is ViperCompoundOutput))
            {
                throw new Exception(Resources.Resource.CompoundOutputNodeMissing);
            }

            // Create the Compound
            return new ViperCompound(viperGraph)
            {
                // Transfer the Graph-level metadata
                Description = gom.GetGraphDescription(),
                _userDeprecated = gom.GetGraphDeprecatedStatus(),
                DeprecationMessage = gom.GetGraphDeprecatedMessage(),
                LoadingFileName = graphXml.fileName
            };
        }

        public void Validate()
        {
            Graph.Validate(true);
        }

        /// <summary>
        /// Depth-first: every unknown operator this graph uses is loaded and registered before this
        /// graph itself is loaded. That way Load can resolve those operators through the context.
        /// 'visited' is shared across one top-level walk.
        /// </summary>
        private static void LoadCompound(string identifier, IOperatorContext context, Dictionary<string, GraphXML> graphs,
            HashSet<string> visited, bool replaceExistentCompounds)
        {
            // A name already walked in this call is not loaded twice.
            if (visited.Contains(identifier))
                return;

            visited.Add(identifier);

            // there'd better be a filename for this identifier!
            GraphXML graphXML = graphs[identifier];

            // let's peek into the graph to find out which compounds this one depends on, and make sure they are loaded
            GraphObjectModel gom = new GraphObjectModel();
            // No context is given here. This pass only reads the nodes' operator identifiers;
            // operator resolution happens later, in Load.
            GomSerialization.LoadGraphObjectModelFromXElement(gom, graphXML, null);

            // let's check the graph for any bugs before proceeding any further
            if (gom.GetErrorCount() > 0)
            {
                throw new Exception(string.Join("\n", gom.GetErrorList()));
            }
            // find all the compounds in this one graph
            foreach (ViperEngine.Serialization.Node node in gom.Nodes.Values)
            {
                string opName = node.GetOperatorIdentifier();

                // is this node a Compound? Are the graphs XMLs we are scanning for compounds in?
                if (opName != "" && !context.HasOp(opName))
                {
                    // Only nodes with an operator name the context does not know yet must come
                    // from 'graphs'. Empty names are skipped.
                    if (!graphs.ContainsKey(opName))
                    {
                        throw new Exception(string.Format(Resources.Resource.CompoundFileNotFound, opName));
                    }
                    // A name that is visited but still unregistered is still on the current
                    // recursion path, so reaching it again means a cycle. Example: A uses B and B
                    // uses A.
                    if (visited.Contains(opName))
                    {
                        throw new Exception(string.Format(Resources.Resource.NodeContainsCyclicalReference, identifier, opName));
                    }

                    LoadCompound(opName, context, graphs, visited, replaceExistentCompounds);

                    // The recursive call must have registered the dependency, because Load below
                    // looks it up through the context.
                    if (!context.HasOp(opName))
                    {
                        throw new Exception(string.Format(Resources.Resource.CreateCompoundFailed, opName));
                    }
                }
            }

            //
            // we've loaded the dependencies, now let's load this one
            //
            ViperCompound compound = ViperCompound.Load(graphXML, context);
            // Validation comes before registration, so a graph that fails it never enters the
            // context.
            compound.Validate();

            // Conflict rules: a reload from the same file is always re-registered. A different
            // compound replaces the existing one only when replaceExistentCompounds is set. An
            // equivalent compound (same Identifier, Guid and Version) is not traced, and is
            // registered only under those same two conditions. A non-compound operator with this
            // name is never replaced.
            if (context.HasOp(identifier))
            {
                // check whether this is a compound with the same name, and if that is the case, that they are the same,
                // or throw an error
                ViperCompound existentCompound = context.GetOp(identifier) as ViperCompound;

                if (existentCompound != null)
                {
                    bool loadingSameFile = existentCompound.LoadingFileName == compound.LoadingFileName;

                    // if we are reloading the same compound from the same file, don't complain, but still register it to override the previous one
                    if (!loadingSameFile && !existentCompound.IsEquivalentCompound(compound))
                    {
                        if (replaceExistentCompounds)
                        {
                            System.Diagnostics.Trace.WriteLine(string.Format(
                                Resources.Resource.CompoundReplacedWithNewOne,
                                existentCompound.Identifier, compound.LoadingFileName, 
                                compound.CompoundGuid, compound.Graph.Version));
                        }
                        else
                        {
                            System.Diagnostics.Trace.WriteLine(string.Format(
                                Resources.Resource.CompoundWithDuplicateNameNotRegistered,
                                compound.Identifier, compound.LoadingFileName,
                                compound.CompoundGuid, compound.Graph.Version));
                        }
                    }

                    // if the names were duplicate, but the compound was allowed to replace the original, replace it
                    if (loadingSameFile || replaceExistentCompounds)
                    {
                        // override with the one we just loaded. If we don't do this, code will keep referring to the old compound definition from now on.
                        context.RegisterOp(compound);
                    }
                }
                else
                {
                    // an Op with the same name but a different type already exists; refuse to replace it.
                    throw new Exception(string.Format(Resources.Resource.CannotLoadCompoundOpsExists, identifier));
                }
            }
            else
            {
                context.RegisterOp(compound);
            }
        }

        /// <summary>
        /// Each key gets a fresh visited set, so a compound already loaded as a dependency is
        /// loaded again under its own key. A failure is recorded in 'messages' and does not stop
        /// the remaining keys. Dictionary order does not matter because dependencies are loaded by
        /// recursion.
        /// </summary>
        public static void LoadAndRegisterCompounds(Dictionary<string, GraphXML> graphs, IOperatorContext context, System.Text.StringBuilder messages, bool replaceExistentCompounds = false)
        {
            foreach (string key in graphs.Keys)
            {
                try
                {
                    LoadCompound(key, context, graphs, new HashSet<string>(), replaceExistentCompounds);
                }
                catch (Exception e)
                {
                    messages.AppendLine(string.Format(Resources.Resource.UnableToCreateCompound, key, e.Message));
                }
            }
        }

        /// <summary>
        /// Determines whether the NodeGraph in this object is the same as the one in the specified object.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            ViperCompound other = obj as ViperCompound;

            // If parameter is null return false.
            if (other == null)
            {
                return false;
            }

            // Compares Identifier and graph contents. GetHashCode combines the same two values so
            // that it stays consistent with this.
            return other.Identifier == Identifier && other.Graph.Equals(Graph);
        }

        public override int GetHashCode()
        {
            return Identifier.GetHashCode() ^ Graph.GetHashCode();
        }

        /// <summary>
        /// Equivalence is decided by identity and version only (Identifier, Guid, Version), not by
        /// graph contents.
        /// </summary>
        private bool IsEquivalentCompound(ViperCompound other)
        {
            if (other == null)
                return false;
            return (Identifier == other.Identifier && CompoundGuid == other.CompoundGuid && Graph.Version == other.Graph.Version);
        }
    }
}
