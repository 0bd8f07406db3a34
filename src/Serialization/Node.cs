/*
 * Models the serializable parts of a node graph: sockets, slots, nodes and group boxes. Each is a
 * GraphElement that keeps most of its data in the inherited Properties dictionary, read and
 * written through typed getters and setters. A Node keys its Slots by index, and each Slot holds
 * up to one input and one output Socket. Node id and slot index flow downward: Node.SetNodeId and
 * SetSlot update the slots, and the slots copy those values into their sockets, so a socket can
 * report where it sits. The Clone methods build a new Properties dictionary that holds the same
 * values, and changes to sockets' connections are handed to the GraphObjectModel.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ViperEngine.Serialization
{
    /// <summary>
    /// nodes need to hold socket data
    /// </summary>
    public class Socket : GraphElement
    {
        /// <summary>
        /// NodeId and SlotIndex are written by the owning Slot, so they mirror it. InputOrOutput is
        /// true for an input socket and false for an output socket, as set by SetInputSocket and
        /// SetOutputSocket.
        /// </summary>
        public long NodeId = 0;
        public int SlotIndex = 0;
        public bool InputOrOutput = true;
        /// <summary>
        /// Connections are keyed by their Guid. Within this class the dictionary is only read;
        /// AddConnection and RemoveConnection pass the connection to the graph model instead of
        /// editing it here.
        /// </summary>
        public Dictionary<Guid, Connection> Connections = new Dictionary<Guid, Connection>();

        /// <summary>
        /// The clone copies only the direction flag and a new Properties dictionary holding the
        /// same values. NodeId and SlotIndex fall back to 0 and Connections starts empty; the slot
        /// fills in the ids when the clone is attached through SetInputSocket or SetOutputSocket.
        /// </summary>
        public Socket Clone()
        {
            return new Socket()
            {
                InputOrOutput = this.InputOrOutput,
                Properties = new Dictionary<string, object>(this.Properties)
            };
        }

        public int GetConnectionCount()
        {
            return Connections.Count;
        }

        public List<Connection> GetConnections()
        {
            // Returns a new list, so callers can change it without touching the dictionary; order
            // follows the dictionary's enumeration.
            return Connections.Select(kv => kv.Value).ToList();
        }

        /// <summary>
        /// Delegates to the graph model; this socket's Connections dictionary is not touched by
        /// this method.
        /// </summary>
        public void AddConnection(GraphObjectModel g, Connection c)
        {
            g.AddConnection(c);
        }

        public void RemoveConnection(GraphObjectModel g, Connection c)
        {
            g.RemoveConnection(c);
        }

        /// <summary>
        /// The display type and the data type are separate strings stored under different property
        /// keys, so setting one leaves the other unchanged.
        /// </summary>
        public void SetDataTypeDisplay(string dataType)
        {
            SetStringProperty(PropertyNames.SocketDataTypeDisplay, dataType);
        }

        public string GetDataTypeDisplay()
        {
            return GetStringProperty(PropertyNames.SocketDataTypeDisplay);
        }

        public void SetDataType(string dataType)
        {
            SetStringProperty(PropertyNames.SocketDataType, dataType);
        }

        public string GetDataType()
        {
            return GetStringProperty(PropertyNames.SocketDataType);
        }
    }

    /// <summary>
    /// A slot is one indexed row of a node. Its node id and index are kept in fields, not in
    /// Properties, and are pushed into whichever sockets it holds.
    /// </summary>
    public class Slot : GraphElement
    {
        private long _nodeId;
        private int _index;
        private Socket _inputSocket;
        private Socket _outputSocket;

        /// <summary>
        /// These strings are the values stored under the SlotCategory property.
        /// </summary>
        public static class SlotCategories
        {
            public static string Value = "value";
            public static string Function = "function";
            public static string None = "none";
        }

        /// <summary>
        /// A default slot gets the category "none", which HasSlotCategory treats as having no
        /// category.
        /// </summary>
        public Slot()
        {
            SetSlotCategory(SlotCategories.None);
        }

        public Slot(string slotCategory)
        {
            SetSlotCategory(slotCategory);
        }

        public Slot Clone()
        {
            // new Slot() sets the category to "none", but the Properties copy below replaces it,
            // so the clone keeps the source's category.
            var s = new Slot();
            // Node id and index stay 0 on the clone and its sockets until a node attaches it. For
            // example, slot 3 of node 7 clones as 0/0 until Node.Clone calls SetSlot(s, 3) and
            // SetNodeId(7).
            if(HasInputSocket()) s.SetInputSocket(_inputSocket.Clone());
            if(HasOutputSocket()) s.SetOutputSocket(_outputSocket.Clone());
            s.Properties = new Dictionary<string, object>(this.Properties);
            return s;
        }

        public void SetNodeId(long nodeId)
        {
            // Only sockets that are already present are updated; a socket attached later picks up
            // the value inside SetInputSocket or SetOutputSocket.
            _nodeId = nodeId;
            if(HasInputSocket()) _inputSocket.NodeId = _nodeId;
            if(HasOutputSocket()) _outputSocket.NodeId = _nodeId;
        }

        public long GetNodeId()
        {
            return _nodeId;
        }

        public void SetSlotIndex(int index)
        {
            
            // As with the node id, the index reaches only the sockets present now; later sockets
            // copy it when they are set.
            _index = index;
            if (HasInputSocket())
                _inputSocket.SlotIndex = index;
            if (HasOutputSocket())
                _outputSocket.SlotIndex = index;
        }

        public int GetSlotIndex()
        {
            return _index;
        }

        public void SetSlotUiName(string name)
        {
            SetStringProperty(PropertyNames.SlotUiName, name);
        }

        public string GetSlotUiName()
        {
            return GetStringProperty(PropertyNames.SlotUiName);
        }

        public bool HasSlotCategory()
        {
            // An empty string and the literal "none" both count as having no category. For
            // example, "value" returns true, while "none" or "" returns false.
            return GetSlotCategory() != "" && GetSlotCategory() != "none";
        }

        public void SetSlotCategory(string category)
        {
            SetStringProperty(PropertyNames.SlotCategory, category);
        }

        public string GetSlotCategory()
        {
            return GetStringProperty(PropertyNames.SlotCategory);
        }

        public bool HasInputSocket()
        {
            return _inputSocket != null;
        }

        public void SetInputSocket(Socket s)
        {
            // The socket is stamped with the slot's current node id and index before it is stored.
            // A null argument throws NullReferenceException here, before any field changes.
            s.NodeId = _nodeId;
            s.SlotIndex = _index;
            _inputSocket = s;
            // Forcing the flag makes the socket an input whatever its previous role was. The
            // socket is kept by reference.
            _inputSocket.InputOrOutput = true;
        }

        public Socket GetInputSocket()
        {
            return _inputSocket;
        }

        public bool HasOutputSocket()
        {
            return _outputSocket != null;
        }

        public void SetOutputSocket(Socket s)
        {
            // Same stamping as SetInputSocket, but the direction flag is forced to false.
            s.NodeId = _nodeId;
            s.SlotIndex = _index;
            _outputSocket = s;
            _outputSocket.InputOrOutput = false;
        }

        public Socket GetOutputSocket()
        {
            return _outputSocket;
        }
    }

    /// <summary>
    /// Slots are keyed by index in a dictionary, so indexes need not be contiguous. For example,
    /// slots at 0 and 5 give a slot count of 2.
    /// </summary>
    public class Node : GraphElement
    {
        private readonly Dictionary<int, Slot> _slots = new Dictionary<int, Slot>();
        private long _id;
        private InputNodeData inputData = new InputNodeData();

        public Node Clone()
        {
            Node c = new Node();
            foreach (var kp in _slots)
            {
                // Each slot is attached through SetSlot while the clone's id is still 0. The
                // following SetNodeId call then pushes the copied id into every slot and socket,
                // so this order leaves the ids consistent.
                var s = kp.Value.Clone();
                c.SetSlot(s, kp.Key);
            }
            c.SetNodeId(this.GetNodeId());
            c.Properties = new Dictionary<string, object>(this.Properties);
            // InputNodeData is copied through its own Clone instead of being shared.
            c.SetInputNodeData(this.GetInputNodeData().Clone());
            return c;
        }

        public long GetNodeId()
        {
            return _id;
        }

        public void SetNodeId(long id)
        {
            _id = id;
            // Copies the slots into a list first, then sets the id on each one, which also updates
            // its sockets.
            _slots.Select(i => i.Value).ToList().ForEach(s =>
            {
                s.SetNodeId(id);
            });
        }

        public int GetSlotCount()
        {
            return _slots.Count;
        }
        

        public Slot GetSlot(int index)
        {
            // A missing index returns null rather than throwing, so callers must check the result.
            if (_slots.ContainsKey(index))
                return _slots[index];
            return null;
        }

        /// <summary>
        /// sets the specific slot and overwrites the slot if it exists
        /// </summary>
        /// <param name="s"></param>
        /// <param name="slotIndex"></param>
        public void SetSlot(Slot s, int slotIndex)
        {
            // Any slot previously stored at this index is dropped from the dictionary without
            // changes to its fields or sockets.
            _slots[slotIndex] = s; // overwrites if exist
            // Setting the index after storing it lets the slot and its sockets report the key they
            // are stored under. If the same Slot object is placed at two indexes, it keeps only
            // the last one.
            s.SetSlotIndex(slotIndex);
            s.SetNodeId(_id);
        }

        public Slot GetSlotByCategory(string category)
        {
            // Returns the first match in dictionary enumeration order, so with several slots of
            // one category only one is found. Returns null if none matches.
            foreach (var slot in _slots.Values)
            {
                if (slot.GetSlotCategory() == category)
                    return slot;
            }
            return null;
        }

        public void SetValidity(bool valid)
        {
            // Booleans and doubles are written straight into Properties, while strings go through
            // SetStringProperty.
            Properties[PropertyNames.NodeValid] = valid;
        }

        public bool GetValidity()
        {
            return GetBoolProperty(PropertyNames.NodeValid);
        }

        public string GetUiName()
        {
            // For example, node id 12 with display name "Add" yields "12 : Add".
            return $"{GetNodeId()} : {GetOperatorDisplayName()}";
        }

        public void SetXPos(double xPos)
        {
            Properties[PropertyNames.NodeXPos] = xPos;
        }

        public double GetXPos()
        {
            return GetDoubleProperty(PropertyNames.NodeXPos);
        }

        public void SetYPos(double yPos)
        {
            Properties[PropertyNames.NodeYPos] = yPos;
        }

        public double GetYPos()
        {
            return GetDoubleProperty(PropertyNames.NodeYPos);
        }

        public void SetWidth(double w)
        {
            Properties[PropertyNames.NodeWidth] = w;
        }

        public double GetWidth()
        {
            return GetDoubleProperty(PropertyNames.NodeWidth);
        }

        public void SetHeight(double h)
        {
            Properties[PropertyNames.NodeHeight] = h;
        }

        public double GetHeight()
        {
            return GetDoubleProperty(PropertyNames.NodeHeight);
        }

        public void SetIsClosed(bool closed)
        {
            Properties[PropertyNames.NodeIsClosed] = closed;
        }

        public bool GetIsClosed()
        {
            return GetBoolProperty(PropertyNames.NodeIsClosed);
        }

        public void SetIsCompound(bool isCompound)
        {
            Properties[PropertyNames.NodeIsCompound] = isCompound;
        }

        public bool GetIsCompound()
        {
            return GetBoolProperty(PropertyNames.NodeIsCompound);
        }

        public void SetOperatorDisplayName(string displayName)
        {
            SetStringProperty(PropertyNames.NodeOperatorDisplayName, displayName);
        }

        public string GetOperatorDisplayName()
        {
            return GetStringProperty(PropertyNames.NodeOperatorDisplayName);
        }

        /// <summary>
        /// This could be anything such as a function name, operator name or the global identification name when the node is a compund node
        /// </summary>
        /// <param name="opName"></param>
        public void SetOperatorIdentifier(string opName)
        {
            SetStringProperty(PropertyNames.NodeOperatorIdentifier, opName);
        }


        public string GetOperatorIdentifier()
        {
            return GetStringProperty(PropertyNames.NodeOperatorIdentifier);
        }

        public void SetCategory(string category)
        {
            SetStringProperty(PropertyNames.NodeCategory, category);
        }

        public string GetCategory()
        {
            return GetStringProperty(PropertyNames.NodeCategory);
        }

        public void SetDescription(string description)
        {
            SetStringProperty(PropertyNames.NodeDescription, description);
        }

        public string GetDescription()
        {
            return GetStringProperty(PropertyNames.NodeDescription);
        }


        public void SetDeprecatedStatus(bool deprecated)
        {
            Properties[PropertyNames.NodeDeprecatedStatus] = deprecated;
        }

        public bool GetDeprecatedStatus()
        {
            return GetBoolProperty(PropertyNames.NodeDeprecatedStatus);
        }

        public void SetDeprecatedMessage(string deprecatedMessage)
        {
            SetStringProperty(PropertyNames.NodeDeprecatedMessage, deprecatedMessage);
        }

        public string GetDeprecatedMessage()
        {
            return GetStringProperty(PropertyNames.NodeDeprecatedMessage);
        }
        
        public void SetIsConstantNode(bool isConstantNode)
        {
            Properties[PropertyNames.NodeIsConstant] = isConstantNode;
        }

        public bool GetIsConstantNode()
        {
            return GetBoolProperty(PropertyNames.NodeIsConstant);
        }

        public void SetIsOutputNode(bool isOutputNode)
        {
            Properties[PropertyNames.NodeIsOutput] = isOutputNode;
        }

        public bool GetIsOutputNode()
        {
            return GetBoolProperty(PropertyNames.NodeIsOutput);
        }

        public void SetIsInputNode(bool isInputNode)
        {
            Properties[PropertyNames.NodeIsInput] = isInputNode;
        }

        public bool GetIsInputNode()
        {
            return GetBoolProperty(PropertyNames.NodeIsInput);
        }

        public void SetInputNodeData(InputNodeData inputNodeData)
        {
            inputData = inputNodeData;
        }

        public InputNodeData GetInputNodeData()
        {
            return inputData;
        }
    }

    /// <summary>
    /// As the name suggests a group box adds users the ability to group nodes together in a box
    /// </summary>
    public class GroupNode : GraphElement
    {
        /// <summary>
        /// Stores member node ids, not Node references, so removing a node elsewhere does not
        /// update this list.
        /// </summary>
        private long _id;
        private readonly List<long> _containedNodeIds = new List<long>();

        public long GetNodeId()
        {
            return _id;
        }

        public void SetNodeId(long id)
        {
            _id = id;
        }

        /// <summary>
        /// The id list is copied element by element, so the clone and the original can change their
        /// members independently.
        /// </summary>
        public GroupNode Clone()
        {
            var c = new GroupNode();
            foreach (var id in _containedNodeIds)
            {
                c._containedNodeIds.Add(id);
            }
            c.SetNodeId(this.GetNodeId());
            c.Properties = new Dictionary<string, object>(this.Properties);
            return c;
        }

        public void AddNodeIdToGroupBox(long nodeId)
        {
            // The Contains check keeps the list free of duplicates; adding an id that is already
            // present does nothing.
            if(!_containedNodeIds.Contains(nodeId))
                _containedNodeIds.Add(nodeId);
        }

        public void RemoveNodeIdFromGroupBox(long nodeId)
        {
            // Removing an id that is not present does nothing.
            if (_containedNodeIds.Contains(nodeId))
                _containedNodeIds.Remove(nodeId);
        }

        public long[] GetAllContainedNodeIds()
        {
            // Returns an array copy, so callers cannot change the group's membership through the
            // result.
            return _containedNodeIds.ToArray();
        }

        public void SetTitle(string title)
        {
            SetStringProperty(PropertyNames.GroupNodeTitle, title);
        }

        public string GetTitle()
        {
            return GetStringProperty(PropertyNames.GroupNodeTitle);
        }

        public void SetComment(string comment)
        {
            SetStringProperty(PropertyNames.GroupNodeComment, comment);
        }

        public string GetComment()
        {
            return GetStringProperty(PropertyNames.GroupNodeComment);
        }

        public void SetXPos(double xPos)
        {
            Properties[PropertyNames.GroupNodeXPos] = xPos;
        }

        public double GetXPos()
        {
            return GetDoubleProperty(PropertyNames.GroupNodeXPos);
        }

        public void SetYPos(double yPos)
        {
            Properties[PropertyNames.GroupNodeYPos] = yPos;
        }

        public double GetYPos()
        {
            return GetDoubleProperty(PropertyNames.GroupNodeYPos);
        }

        public void SetWidth(double w)
        {
            Properties[PropertyNames.GroupNodeWidth] = w;
        }

        public double GetWidth()
        {
            return GetDoubleProperty(PropertyNames.GroupNodeWidth);
        }

        public void SetHeight(double h)
        {
            Properties[PropertyNames.GroupNodeHeight] = h;
        }

        public double GetHeight()
        {
            return GetDoubleProperty(PropertyNames.GroupNodeHeight);
        }

        /// <summary>
        /// The four channels are stored as separate int properties with no range check, so values
        /// outside 0–255 are kept as given.
        /// </summary>
        public void SetBackgroundColor(int a, int r, int g, int b)
        {
            Properties[PropertyNames.GroupNodeBackGroundColorA] = a;
            Properties[PropertyNames.GroupNodeBackGroundColorR] = r;
            Properties[PropertyNames.GroupNodeBackGroundColorG] = g;
            Properties[PropertyNames.GroupNodeBackGroundColorB] = b;
        }

        public void GetBackgroundColor(out int a, out int r, out int g, out int b)
        {
            // Each channel is read back on its own with GetIntProperty, using the same four keys
            // as SetBackgroundColor.
            a = GetIntProperty(PropertyNames.GroupNodeBackGroundColorA);
            r = GetIntProperty(PropertyNames.GroupNodeBackGroundColorR);
            g = GetIntProperty(PropertyNames.GroupNodeBackGroundColorG);
            b = GetIntProperty(PropertyNames.GroupNodeBackGroundColorB);
        }

        public void SetAutoFitToContent(bool autoFit)
        {
            Properties[PropertyNames.GroupNodeAutoFit] = autoFit;
        }

        public bool GetAutoFitToContent()
        {
            return GetBoolProperty(PropertyNames.GroupNodeAutoFit);
        }
    }
}
