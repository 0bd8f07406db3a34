/*
 * Represents one operator instance in a dataflow graph. Its inputs are connections to other nodes'
 * value or function output ports, so each node is the root of the graph reachable through those
 * inputs. Connecting an input normally drops the node's cached ViperFunction, which
 * ComputeOrGetFunction builds lazily and ComputeFunctions builds for function-connected sources
 * across the graph. Mapping state must be settled through SetMappedArguments, SetNotMapped or
 * SetMappedConnectionsResolved before IsMapped, the augmented type properties or
 * GetWhichArgumentsAreMapped are read, or they throw. Graph walks carry a visited set keyed by
 * node or Uid, so shared nodes are handled once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Sequences;
using ViperEngine.Resources;
using ViperEngine.Util;

namespace ViperEngine
{
    public class ViperNode
    {
        public ViperOp Op;
        /// <summary>
        /// One slot per op input port, null when unconnected; index n lines up with
        /// Op.InputPorts[n] and MappedArguments[n].
        /// </summary>
        public ViperConnection[] Inputs;

        /// <summary>
        /// One per input to the node during computation.
        /// True if the corresponding input is mapped.
        /// Set and used during computation.
        /// </summary>
        protected bool[] MappedArguments;

        /// <summary>
        /// True if the node inputs mapping has been resolved (If the node is mapped, or not mapped).
        /// Needed in multi-threaded computation, can decide to wait for a node whereas that node can resolve it's state to IsMapped.
        /// </summary>
        private bool _mappedConnectionsResolved = false;

        /// <summary>
        /// The generated function lazily produced from the operator and inputs during computation
        /// </summary>
        private ViperFunction _function;

        /// <summary>
        /// The field initializer runs on each construction, giving every node a distinct Uid in
        /// creation order, starting at 0; Clone builds a new node, so a copy gets a new Uid.
        /// </summary>
        private readonly long _uid = _nextUid++;

        public ViperNode( ViperOp op )
        {
            Op = op;
            // Both arrays are sized from the op's input ports so that their indexes match.
            Inputs = new ViperConnection[ Op.InputPorts.Length ];
            MappedArguments = new bool[ Op.InputPorts.Length ];
        }

        private static long _nextUid = 0;

        public long Uid {
            get { return _uid; }
        }

        /// <summary>
        /// Id is assigned by callers and used in Name; Clone copies it, so a clone shares the
        /// original's Id but not its Uid.
        /// </summary>
        public long Id { get; set; }

        public string Name
        {
            // For example, Id 3 and display name "Add" give "3:Add".
            get { return Id + ":" + Op.DisplayName; }
        }

        public string FullName
        {
            get
            {
                // Path is null until UpdatePath runs, and string concatenation treats null as
                // empty, so FullName then equals Name.
                string path = Path;
                return path + Name;
            }
        }

        public string Path { get; private set; }

        public IEnumerable<ViperConnection> ConnectedInputs
        {
            // Lazy: it reads Inputs when enumerated, so later connection changes show up.
            get { return Inputs.Where( i => i != null ); }
        }

        public IEnumerable<ViperNode> ConnectedInputNodes
        {
            get { return ConnectedInputs.Select( i => i.Source.Node ); }
        }

        public Type ValueTypeAugmentedOperator
        {
            get
            {
                // A mapped node returns an IArray of the raw return type, so a raw float result
                // becomes IArray<float>. Reading IsMapped throws if the mapping state is
                // unresolved.
                if ( !IsMapped )
                {
                    return MethodInfoRawOperator.ReturnType;
                }

                return typeof( IArray<> ).MakeGenericType( MethodInfoRawOperator.ReturnType );
            }
        }

        public Type[] ParameterTypesAugmentedOperator
        {
            get
            {
                if ( !IsMapped )
                {
                    return ParameterTypesRawOperator;
                }

                // Mapped parameter types come from Util.Util.GetNodesMethodInfoWithMapping applied
                // to this node, not from the raw method.
                var parameters = Util.Util.GetNodesMethodInfoWithMapping( MethodInfoRawOperator, this ).GetParameters();
                return parameters.Select( p => p.ParameterType ).ToArray();
            }
        }

        public MethodInfo MethodInfoRawOperator
        {
            get { return Op.MethodInfo; }
        }

        public Type ValueTypeRawOperator
        {
            get { return MethodInfoRawOperator.ReturnType; }
        }

        public Type[] ParameterTypesRawOperator
        {
            get
            {
                var parameters = MethodInfoRawOperator.GetParameters();
                return parameters
                    .Select( p => p.ParameterType )
                    .ToArray();
            }
        }

        public ViperFunction ComputeOrGetFunction()
        {
            // Built once and cached. Later calls return the same instance until a connect call
            // clears it or ReplaceFunction swaps it.
            return _function ?? ( _function = new ViperFunction( this ) );
        }

        public ViperFunction Function
        {
            // Returns the cache without building it, so it is null until a function has been
            // computed or assigned.
            get { return _function; }
        }

        public bool HasComputedFunction
        {
            get { return _function != null; }
        }

        /// <summary>
        /// Used by SelectNodesConnectedToOneOf to replace a node.
        /// </summary>
        public void ReplaceFunction( ViperFunction function )
        {
            _function = function;
        }

        public void BackpatchFunction( ViperNode original, Dictionary<ViperNode, ViperNode> nodes )
        {
            // If the original never computed a function, the copy's function stays null. Otherwise
            // the copy's function is built from the original's function together with the
            // old-to-new node map.
            if ( original.HasComputedFunction )
            {
                _function = new ViperFunction( original.Function, nodes );
            }
        }

        private void ClearState()
        {
            _function = null;
        }

        public void ConnectValue( ViperNode source, int n, bool dontClearFunction = false )
        {
            // Rewiring normally discards the cached function built from the old inputs;
            // dontClearFunction keeps it.
            if ( !dontClearFunction )
            {
                ClearState();
            }

            if ( source == null )
            {
                // Null disconnects slot n. An n outside the port range throws
                // IndexOutOfRangeException.
                Inputs[ n ] = null;
            }
            else
            {
                // Wires the source's value output port (index 0) into port n.
                Inputs[ n ] = new ViperConnection( source, source.Op.OutputValuePort, this, Op.InputPorts[ n ] );
            }
        }

        public void ConnectFunction( ViperNode source, int n )
        {
            // Unlike ConnectValue, this always clears the cached function.
            ClearState();

            if ( source == null )
            {
                Inputs[ n ] = null;
            }
            else
            {
                // Wires the source's function output port (index 1) instead of its value port.
                Inputs[ n ] = new ViperConnection( source, source.Op.OutputFunctionPort, this, Op.InputPorts[ n ] );
            }
        }

        public ViperNode CloneGraph( Dictionary<ViperNode, ViperNode> nodes = null )
        {
            // The original-to-copy map doubles as the visited set. Returning an existing copy
            // keeps shared nodes shared and avoids copying them again.
            nodes = nodes ?? new Dictionary<ViperNode, ViperNode>();

            if ( nodes.ContainsKey( this ) )
            {
                return nodes[ this ];
            }

            ViperNode result = Clone();

            // The copy is registered before the inputs are cloned, so a path that leads back to
            // this node resolves to the copy instead of recursing without end.
            nodes.Add( this, result );

            for ( int i = 0; i < Inputs.Length; ++i )
            {
                if ( Inputs[ i ] != null )
                {
                    // The source node is cloned recursively and keeps the same port. The
                    // destination is looked up in the map; for connections made by ConnectValue or
                    // ConnectFunction the destination is this node, which was added above.
                    result.Inputs[ i ] = new ViperConnection(
                        Inputs[ i ].Source.Node.CloneGraph( nodes ), Inputs[ i ].Source.Port,
                        nodes[ Inputs[ i ].Destination.Node ], Inputs[ i ].Destination.Port );
                }
            }

            // The function is rebuilt last, once every node reachable from here is in the map.
            result.BackpatchFunction( this, nodes );
            return result;
        }

        public virtual ViperNode Clone()
        {
            // Op.Instance chooses the node subclass; ViperInputBaseOp, for example, returns a
            // ViperInputNode named "_untitled_". Inputs start empty, and CloneGraph fills them.
            var result = Op.Instance();
            result.Id = Id;
            result.Path = Path;
            result._mappedConnectionsResolved = this._mappedConnectionsResolved;
            // This shares the same array object with the original. ClearMappedArgumentsInfo and
            // SetNotMapped assign a new array rather than writing into it.
            result.MappedArguments = this.MappedArguments;
            return result;
        }

        public void ComputeFunctions( HashSet<ViperNode> nodes = null )
        {
            nodes = nodes ?? new HashSet<ViperNode>();
            // The shared set ensures that a node reachable by several paths is processed once.
            if ( nodes.Contains( this ) )
            {
                return;
            }

            nodes.Add( this );

            foreach ( var connection in Inputs )
            {
                if ( connection == null )
                {
                    continue;
                }

                // Only function connections need the source's function built. Value sources are
                // still visited so that their own function inputs get built. This node's own
                // function is not built here.
                if ( !connection.AsValue )
                {
                    connection.Source.Node.ComputeOrGetFunction();
                }

                connection.Source.Node.ComputeFunctions( nodes );
            }
        }

        public IEnumerable<ViperNode> NodeTree
        {
            get
            {
                // Keyed by Uid, so each reachable node, including this one, appears once.
                var connectedNodes = CollectNodeTree( new Dictionary<long, ViperNode>() );
                return connectedNodes.Values;
            }
        }

        private Dictionary<long, ViperNode> CollectNodeTree( Dictionary<long, ViperNode> connectedNodes )
        {
            if ( !connectedNodes.ContainsKey( Uid ) )
            {
                connectedNodes.Add( Uid, this );
                foreach ( var c in Inputs )
                {
                    if ( c != null )
                    {
                        c.Source.Node.CollectNodeTree( connectedNodes );
                    }
                }
            }

            return connectedNodes;
        }

        public List<ViperInputNode> GraphInputNodes
        {
            get
            {
                var nodes = new List<ViperInputNode>();
                // The root is checked separately because GatherInputNodes only examines the
                // sources of connections.
                if ( this is ViperInputNode )
                {
                    nodes.Add( this as ViperInputNode );
                }

                GatherInputNodes( new HashSet<long>(), nodes );
                // Input nodes are added without being marked as visited, so one reached by two
                // connections is added twice; Distinct removes the duplicate. The result is then
                // ordered by InterfaceIndex.
                nodes = nodes.Distinct().ToList();
                nodes = nodes.OrderBy( i => i.InterfaceIndex ).ToList();
                return nodes;
            }
        }

        private void GatherInputNodes( ISet<long> checkedNodes, List<ViperInputNode> nodes )
        {
            if ( !checkedNodes.Contains( Uid ) )
            {
                checkedNodes.Add( Uid );
                foreach ( var connection in Inputs )
                {
                    if ( connection == null )
                    {
                        // a node may not be connected, this will be caught in operation compilation
                        continue;
                    }

                    var sourceNode = connection.Source.Node;
                    // An input node ends the walk, and its own inputs are not searched.
                    if ( sourceNode is ViperInputNode )
                    {
                        nodes.Add( sourceNode as ViperInputNode );
                    }
                    else
                    {
                        sourceNode.GatherInputNodes( checkedNodes, nodes );
                    }
                }
            }
        }

        public override string ToString()
        {
            return Name;
        }

        public bool AreGraphsEqual( ViperNode other )
        {
            if ( other == null )
            {
                return false;
            }

            // Two graphs are equal when the identifiers match and each input slot is either
            // unconnected in both or connected to equal subgraphs. Ports, value or function kind,
            // Id and names are not compared.
            if ( other.Op.Identifier != Op.Identifier )
            {
                return false;
            }

            // Iterates this node's input count and reads other.Inputs at the same index.
            for ( int i = 0; i < Inputs.Length; ++i )
            {
                var thisInput = Inputs[ i ];
                var otherInput = other.Inputs[ i ];

                if ( thisInput == null )
                {
                    if ( otherInput != null )
                    {
                        return false;
                    }
                }
                else
                {
                    if ( otherInput == null )
                    {
                        return false;
                    }

                    if ( !( thisInput.Source.Node.AreGraphsEqual( otherInput.Source.Node ) ) )
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public bool GraphHasUnconnectedInputs
        {
            get { return CheckUnconnectedInputs( new HashSet<long>() ); }
        }

        private bool CheckUnconnectedInputs( ISet<long> checkedNodes )
        {
            if ( !checkedNodes.Contains( Uid ) )
            {
                checkedNodes.Add( Uid );
                // Returns true at the first null slot found.
                foreach ( var connection in Inputs )
                {
                    if ( connection == null )
                    {
                        return true;
                    }

                    // Only value connections are followed, so the subgraph behind a function
                    // connection is not checked. A node already visited returns false.
                    if ( connection.AsValue )
                    {
                        if ( connection.Source.Node.CheckUnconnectedInputs( checkedNodes ) )
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        public bool NodeHasUnconnectedInputs
        {
            // Checks only this node's own slots, not the graph behind them.
            get { return Inputs.Any( i => i == null ); }
        }

        public void UpdatePath( ViperNode node )
        {
            // Prepends the given node's name. Starting from null, a node named "3:Add" gives
            // "3:Add->", and a following node named "1:Map" then gives "1:Map->3:Add->".
            Path = node.Name + "->" + Path;
        }

        public bool IsMapped {
            get {
                if ( !_mappedConnectionsResolved )
                {
                    throw new Exception( "Should call ResolveMappedGraphConnectons() on the graph or this node before calling this." );
                }

                // The node counts as mapped if any argument is mapped; an all-false array means
                // not mapped.
                return MappedArguments.Any( a => a );
            }
        }

        /// <summary>
        /// Returns a boolean array of all the arguments, true if the argument was mapped.
        /// This is used for execution preparation, and precomputes if a function needs to mapped before computation starts.
        /// Returns array length Op.InputPorts.Length
        /// </summary>
        /// <returns></returns>
        public bool[] GetWhichArgumentsAreMapped()
        {
            if ( !_mappedConnectionsResolved )
            {
                throw new Exception( "Should call ResolveMappedGraphConnectons() on the graph or this node before calling this." );
            }

            // Returns the stored array itself.
            return MappedArguments;
        }

        public void ClearMappedArgumentsInfo()
        {
            _mappedConnectionsResolved = false;
            // Installs a fresh all-false array and clears the resolved flag, so readers throw
            // until the state is resolved again.
            this.MappedArguments = new bool[ Op.InputPorts.Length ];
        }

        public void SetNotMapped()
        {
            ClearMappedArgumentsInfo();
            // Resets every argument to not mapped, then marks the state resolved, so IsMapped
            // returns false instead of throwing.
            _mappedConnectionsResolved = true;
        }

        public void SetMappedConnectionsResolved()
        {
            // Accepts the current MappedArguments as final without changing them.
            _mappedConnectionsResolved = true;
        }

        public bool GetMappedConnectionsResolved()
        {
            return _mappedConnectionsResolved;
        }

        /// <summary>
        /// Lets subclasses start with the same state that SetNotMapped produces.
        /// </summary>
        protected void InitializeNotMapped()
        {
            _mappedConnectionsResolved = true;
            this.MappedArguments = new bool[ Op.InputPorts.Length ];
        }

        public void SetMappedArguments( bool[] mappedArguments )
        {
            // The array length must equal the input count; a node with 2 inputs rejects an array
            // of length 3.
            if ( this.Inputs.Length != mappedArguments.Length )
            {
                throw new Exception("SetMappedArguments::mappedArguments, wrong mapped arguments size.");
            }

            this.MappedArguments = mappedArguments;
            _mappedConnectionsResolved = true;
        }

        /// <summary>
        /// Debugging-friendly way to express the node graph.
        /// </summary>
        public string StringRepresentation
        {
            get
            {
                var sb = new StringBuilder();
                // The output is a header, a list of the graph's input nodes, then an indented tree
                // of the node and its inputs.
                sb.AppendLine( "Graph " + Name );
                sb.AppendLine( "Input nodes" );
                foreach ( var input in GraphInputNodes )
                {
                    sb.AppendFormat( "  input {0} : {1}", input.InputName, input.InputType ).AppendLine();
                }

                return BuildString( this, sb ).ToString();
            }
        }

        private static StringBuilder BuildString( ViperNode node, StringBuilder sb, string indent = "" )
        {
            sb.Append( indent );
            if ( node == null )
            {
                sb.AppendLine( "_null_" );
            }
            else
            {
                // Each node line holds its Uid and FullName, the input name for input nodes, and
                // "= constant" for constant ops.
                sb.Append( node.Uid ).Append( " " ).Append( node.FullName );
                if ( node is ViperInputNode )
                {
                    sb.Append( " " ).Append( ( node as ViperInputNode ).InputName );
                }
                var constantOp = node.Op as ViperConstantBaseOp;
                if ( constantOp != null )
                {
                    sb.Append( " = " ).Append( constantOp.GetConstant() );
                }

                sb.AppendLine();
                sb.Append( indent ).Append( "method: " ).AppendLine( node.MethodInfoRawOperator.ToString() );
                // Port lines are indented one level below their node, and the source nodes two
                // levels below, through indent plus "  ".
                indent += "  ";
                for ( int p = 0; p < node.Inputs.Length; ++p )
                {
                    sb.Append( indent );
                    sb.Append( node.Op.InputPorts[ p ].Name );
                    sb.Append( " <= " );
                    ViperConnection con = node.Inputs[ p ];
                    if ( con == null )
                    {
                        sb.AppendLine( "_unconnected_" );
                    }
                    else
                    {
                        if ( con.AsValue )
                        {
                            sb.AppendLine( "value" );
                        }
                        else
                        {
                            // Shows the source's cached function when one was computed.
                            var function = con.Source.Node.Function;
                            if ( function != null )
                            {
                                sb.Append( "function = " ).AppendLine( function.ToString() );
                            }
                            else
                            {
                                sb.AppendLine( "function" );
                            }
                        }

                        // There is no visited set here, so a node reachable through several ports
                        // is printed under each of them.
                        BuildString( con.Source.Node, sb, indent + "  " );
                    }
                }
            }

            return sb;
        }
    }
}
