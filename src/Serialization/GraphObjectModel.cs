/*
 * Holds one graph as data: nodes and group nodes keyed by their long ids, connections keyed by
 * Guid, a list of logged error messages, and graph-wide values kept in the inherited Properties
 * dictionary under keys from PropertyNames. Adding a connection also registers it in the
 * Connections maps of both of its sockets, so the graph map and the socket maps hold the same
 * objects under the same id. Clone rebuilds everything in a fixed order, nodes first and
 * connections last, because each cloned connection is wired to sockets found on the already cloned
 * nodes. CompareGraphProperties finds the graph-level keys by reflecting over PropertyNames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ViperEngine.Serialization
{
    // serilizer data format
    public class GraphObjectModel : GraphElement
    {
        /// <summary>
        /// Public and mutable, so callers can change it directly; AddNode stores each entry under
        /// the id its node reports from GetNodeId, and Clone relies on that id to find the node
        /// again.
        /// </summary>
        public Dictionary<long, Node> Nodes = new Dictionary<long, Node>();
        public Dictionary<long, GroupNode> GroupNodes = new Dictionary<long, GroupNode>();
        
        /// <summary>
        /// The same Connection objects are also stored in the Connections maps of their source and
        /// destination sockets; AddConnection and RemoveConnection keep all three in step.
        /// </summary>
        private readonly Dictionary<Guid, Connection> _connections = new Dictionary<Guid, Connection>();

        /// <summary>
        /// Collects messages from LogError; neither Clone nor CloneGraphInfoOnly carries it over.
        /// </summary>
        private readonly List<string> _errorList = new List<string>();

        /// <summary>
        /// Copies this graph object model into a new empty graph
        /// </summary>
        /// <returns>copied graph object model</returns>
        public GraphObjectModel Clone()
        {
            var clonedGm = new GraphObjectModel();

            // copy nodes
            foreach (var n in Nodes.Values)
            {
                // Each node is cloned and stored under its own id, which the connection loop below
                // relies on to find the copy by the same id.
                clonedGm.AddNode(n.Clone());
            }

            // copy group nodes
            foreach (var gn in GroupNodes.Values)
            {
                clonedGm.AddGroupNode(gn.Clone());
            }

            //copy connections
            foreach (var c in _connections.Values)
            {
                // Endpoints are resolved by node id and slot index on the clone rather than by
                // reusing the old sockets, so the copy shares no sockets with this graph. For
                // example, a connection from node 5 slot 0 to node 9 slot 2 is rebuilt between the
                // output socket of cloned node 5 slot 0 and the input socket of cloned node 9 slot
                // 2. Lookup goes through GetNode only, so an endpoint id not found in the cloned
                // Nodes gives null and the next call on it throws.
                var nodeId = c.GetSourceSocket().NodeId;
                var slotIndex = c.GetSourceSocket().SlotIndex;
                var outSocket = clonedGm.GetNode(nodeId).GetSlot(slotIndex).GetOutputSocket();
                nodeId = c.GetDestinationSocket().NodeId;
                slotIndex = c.GetDestinationSocket().SlotIndex;
                var inSocket = clonedGm.GetNode(nodeId).GetSlot(slotIndex).GetInputSocket();

                var connectionClone = new Connection(outSocket, inSocket);
                connectionClone.TakePropertiesFrom(c);
                // Keeping the original Guid makes connection ids match between the original and
                // the copy; it must be set before AddConnection, which files the connection under
                // GetId.
                connectionClone.SetId(c.GetId());
                clonedGm.AddConnection(connectionClone);
            }

            // copy graph properties
            clonedGm.Properties = new Dictionary<string, object>(Properties);


            return clonedGm;
        }

        /// <summary>
        /// Copies only the graph-wide Properties into an empty graph, with no nodes, group nodes,
        /// connections or errors; as in Clone, the dictionary is new, so adding or removing keys on
        /// the copy leaves this graph alone, but values of reference type are shared, not copied.
        /// </summary>
        public GraphObjectModel CloneGraphInfoOnly()
        {
            var clonedGm = new GraphObjectModel();

            // copy graph properties
            clonedGm.Properties = new Dictionary<string, object>(Properties);

            return clonedGm;
        }

        // Nodes
        public Node GetNode(long id)
        {
            // Returns null for an unknown id instead of throwing, unlike GetConnection.
            if (Nodes.ContainsKey(id))
            {
                return Nodes[id];
            }

            return null;
        }

        //does not check for id duplication
        public void AddNode(Node n)
        {
            // Keyed by the node's own id; Dictionary.Add throws ArgumentException if that id is
            // already present.
            Nodes.Add(n.GetNodeId(), n);
        }

        /// <summary>
        /// Removes only the entry from Nodes and does nothing for an unknown id; connections
        /// touching the node stay in _connections and in the socket maps until RemoveConnection is
        /// called for each.
        /// </summary>
        public void RemoveNode(long id)
        {
            Nodes.Remove(id);
        }

        /// <summary>
        /// Builds a new list on each call, so adding to or removing from it does not change Nodes,
        /// though the Node objects themselves are shared.
        /// </summary>
        public List<Node> GetNodeList()
        {
            return Nodes.Values.ToList();
        }
        
        // GroupNodes
        public GroupNode GetGroupNode(long id)
        {
            if (GroupNodes.ContainsKey(id))
            {
                return GroupNodes[id];
            }

            return null;
        }

        //does not check for id duplication
        public void AddGroupNode(GroupNode gn)
        {
            //set the id if adding a node into the list
            gn.GetNodeId();

            // Dictionary.Add throws ArgumentException on an id already in GroupNodes; group nodes
            // live in their own map, so their ids are not checked against Nodes.
            GroupNodes.Add(gn.GetNodeId(), gn);
        }

        /// <summary>
        /// An unknown id is ignored.
        /// </summary>
        public void RemoveGroupNode(long id)
        {
            GroupNodes.Remove(id);
        }

        public List<GroupNode> GetGroupNodeList()
        {
            return GroupNodes.Values.ToList();
        }

        //------------------------------------------------------------------------
        //         Connections
        //------------------------------------------------------------------------

        //link Connections
        public void AddConnection(Connection c)
        {
            // One Guid keys the connection in the source socket, the destination socket and the
            // graph; Dictionary.Add throws if that Guid is already present in the map being added
            // to.
            var id = c.GetId();
            c.GetSourceSocket().Connections.Add(id, c);
            c.GetDestinationSocket().Connections.Add(id, c);
            _connections.Add(id, c);
        }

        public void RemoveConnection(Connection c)
        {
            // Unregisters from the same three maps as AddConnection; Dictionary.Remove returns
            // false rather than throwing, so removing an unknown connection changes nothing.
            var id = c.GetId();
            c.GetSourceSocket().Connections.Remove(id);
            c.GetDestinationSocket().Connections.Remove(id);
            _connections.Remove(id);
        }

        public Connection GetConnection(Guid id)
        {
            // The indexer throws KeyNotFoundException for an unknown Guid, unlike GetNode and
            // GetGroupNode, which return null.
            return _connections[id];
        }

        public List<Connection> GetConnections()
        {
            // Builds a fresh list of the stored connections on each call.
            return _connections.Select((kv) => { return kv.Value; }).ToList();
        }


        // Error handling

        public void LogError(string errorMsg)
        {
            _errorList.Add(errorMsg);
        }

        public int GetErrorCount()
        {
            return _errorList.Count;
        }

        public List<string> GetErrorList()
        {
            // Returns the live list rather than a copy, so a caller that adds to or clears it
            // changes this graph's errors.
            return _errorList;
        }

        public void ClearErrorList()
        {
            _errorList.Clear();
        }

        //------------------------------------------------------------------------
        //         Graph properties 
        //------------------------------------------------------------------------

        public void SetGraphClassId(string classId)
        {
            SetStringProperty(PropertyNames.GraphClassId, classId);
        }

        public string GetGraphClassId()
        {
            return GetStringProperty(PropertyNames.GraphClassId);
        }

        public void SetGraphIdentifier(string graphIdentifier)
        {
            SetStringProperty(PropertyNames.GraphGraphIdentifier, graphIdentifier);
        }

        public string GetGraphIdentifier()
        {
            return GetStringProperty(PropertyNames.GraphGraphIdentifier);
        }

        public void SetGraphUniqueGuid(string graphUniqueGuid)
        {
            SetStringProperty(PropertyNames.GraphUniqueGuid, graphUniqueGuid);
        }

        public string GetGraphUniqueGuid()
        {
            return GetStringProperty(PropertyNames.GraphUniqueGuid);
        }

        public void SetGraphDisplayName(string displayName)
        {
            SetStringProperty(PropertyNames.GraphGraphDisplayName, displayName);
        }

        public string GetGraphDisplayName()
        {
            return GetStringProperty(PropertyNames.GraphGraphDisplayName);
        }

        public void SetGraphVersion(string graphVersion)
        {
            SetStringProperty(PropertyNames.GraphVersion, graphVersion);
        }

        public string GetGraphVersion()
        {
            return GetStringProperty(PropertyNames.GraphVersion);
        }

        public void SetCategory(string category)
        {
            SetStringProperty(PropertyNames.GraphCategory, category);
        }

        public string GetCategory()
        {
            return GetStringProperty(PropertyNames.GraphCategory);
        }

        public void SetCustomUi(string customUi)
        {
            SetStringProperty(PropertyNames.GraphCustomUi, customUi);
        }

        public string GetCustomUi()
        {
            return GetStringProperty(PropertyNames.GraphCustomUi);
        }

        public void SetIsSimulationGraph(bool isSimulation)
        {
            // Bool settings are written straight into Properties as boxed bools, which
            // GetBoolProperty and CompareGraphProperties read back.
            Properties[PropertyNames.GraphIsSimulation] = isSimulation;
        }

        public bool GetIsSimulationGraph()
        {
            return GetBoolProperty(PropertyNames.GraphIsSimulation);
        }

        public void SetGraphEditorButtonUi(bool enableButton)
        {
            Properties[PropertyNames.GraphEditorButtonUi] = enableButton;
        }

        public bool GetGraphEditorButtonUi()
        {
            return GetBoolProperty(PropertyNames.GraphEditorButtonUi);
        }

        public void SetGraphAuthor(string author)
        {
            SetStringProperty(PropertyNames.GraphAuthor, author);
        }

        public string GetGraphAuthor()
        {
            return GetStringProperty(PropertyNames.GraphAuthor);
        }

        public void SetGraphCompany(string company)
        {
            SetStringProperty(PropertyNames.GraphCompany, company);
        }

        public string GetGraphCompany()
        {
            return GetStringProperty(PropertyNames.GraphCompany);
        }

        public void SetGraphCopyright(string copyright)
        {
            SetStringProperty(PropertyNames.GraphCopyright, copyright);
        }

        public string GetGraphCopyright()
        {
            return GetStringProperty(PropertyNames.GraphCopyright);
        }

        public void SetGraphUrl(string url)
        {
            SetStringProperty(PropertyNames.GraphUrl, url);
        }

        public string GetGraphUrl()
        {
            return GetStringProperty(PropertyNames.GraphUrl);
        }

        public void SetGraphDescription(string description)
        {
            SetStringProperty(PropertyNames.GraphDescription, description);
        }

        public string GetGraphDescription()
        {
            return GetStringProperty(PropertyNames.GraphDescription);
        }

        public void SetGraphDeprecatedStatus(bool deprecated)
        {
            Properties[PropertyNames.GraphDeprecatedStatus] = deprecated;
        }

        public bool GetGraphDeprecatedStatus()
        {
            return GetBoolProperty(PropertyNames.GraphDeprecatedStatus);
        }

        public void SetGraphDeprecatedMessage(string deprecatedMessage)
        {
            SetStringProperty(PropertyNames.GraphDeprecatedMessage, deprecatedMessage);
        }

        public string GetGraphDeprecatedMessage()
        {
            return GetStringProperty(PropertyNames.GraphDeprecatedMessage);
        }


        public bool CompareGraphProperties(GraphObjectModel otherGraph)
        {
            var propertyNamesType = typeof(PropertyNames);
            // Picks every public static field of PropertyNames whose field name, not value, begins
            // with Graph, so a new key named that way is compared with no change here, while the
            // GroupNode, Node, InputNodeData, Slot and Socket keys are skipped.
            var graphFields = propertyNamesType.GetFields(BindingFlags.Public | BindingFlags.Static).Where(field => field.Name.StartsWith("Graph")).ToList();
            foreach (var field in graphFields)
            {
                // The argument is ignored because the field is static; the result is the key
                // string, such as GraphIdentifier for the GraphGraphIdentifier field.
                var propName = (String)field.GetValue(typeof(PropertyNames));

                // A key present on one side only makes the graphs differ: GraphAuthor set here but
                // absent on the other graph returns false at once, while a key absent on both
                // sides is skipped.
                if (Properties.ContainsKey(propName) != otherGraph.Properties.ContainsKey(propName))
                {
                    return false;
                }

                if (Properties.ContainsKey(propName))
                {
                    object value = Properties[propName];
                    object otherValue = otherGraph.Properties[propName];

                    // Only string, float, double, int and bool values are compared, and a value of
                    // any other type passes unchecked. The other value is cast to this value's
                    // type, so the numeric and bool branches throw InvalidCastException if the
                    // other graph stores a different type under that key, while the string branch
                    // treats such a value as unequal.
                    if (value is string)
                    {
                        if ((value as string) != (otherValue as string))
                            return false;
                    }

                    if (value is float)
                    {
                        // float.Epsilon is the smallest positive float, so this works as an exact
                        // match: 1.0f against 1.0000001f differs by about 1.2e-7 and returns
                        // false.
                        if(Math.Abs((float)value - (float)otherValue) > float.Epsilon)
                            return false;
                    }

                    if (value is double)
                    {
                        if (Math.Abs((double)value - (double)otherValue) > double.Epsilon)
                            return false;
                    }

                    if (value is int)
                    {
                        if ((int)value != (int)otherValue)
                            return false;
                    }
                    if (value is Boolean)
                    {
                        if ((Boolean)value != (Boolean)otherValue)
                            return false;
                    }
                }
            }

            // Reached only when every Graph key is either missing on both sides or holds matching
            // values.
            return true;
        }
    }
}
