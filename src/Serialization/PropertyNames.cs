/*
 * Gathers the string keys under which values are stored in property dictionaries, grouped into
 * graph, group node, node, input node data, and slot or socket settings. GraphObjectModel reads
 * and writes the Graph keys through its accessors and enumerates them by reflection in
 * CompareGraphProperties.
 */
namespace ViperEngine.Serialization
{
    /// <summary>
    /// The fields are static but neither const nor readonly, so the key text can be reassigned at
    /// run time, and CompareGraphProperties reads the current value through reflection each time it
    /// runs.
    /// </summary>
    public static class PropertyNames
    {
        // Graph Properties
        public static string GraphClassId = "GraphClassId";
        /// <summary>
        /// Field name and key text differ here: the field GraphGraphIdentifier stores
        /// GraphIdentifier, and GraphGraphDisplayName likewise stores GraphDisplayName; changing
        /// the text changes which key the accessors look up.
        /// </summary>
        public static string GraphGraphIdentifier = "GraphIdentifier";
        public static string GraphGraphDisplayName = "GraphDisplayName";
        public static string GraphVersion = "GraphVersion";
        public static string GraphUniqueGuid = "GraphUniqueGuid";
        public static string GraphCategory = "GraphCategory";
        public static string GraphCustomUi = "GraphCustomUi";
        /// <summary>
        /// Holds a bool rather than a string; its setter writes the boxed value directly into
        /// Properties, as does the setter for GraphEditorButtonUi and GraphDeprecatedStatus.
        /// </summary>
        public static string GraphIsSimulation = "GraphIsSimulation";
        public static string GraphEditorButtonUi = "GraphEditorButtonUi";
        public static string GraphAuthor = "GraphAuthor";
        public static string GraphCompany = "GraphCompany";
        public static string GraphCopyright = "GraphCopyright";
        public static string GraphUrl = "GraphUrl";
        public static string GraphDescription = "GraphDescription";
        public static string GraphDeprecatedStatus = "GraphDeprecatedStatus";
        public static string GraphDeprecatedMessage = "GraphDeprecatedMessage";

        // Properties for group box
        public static string GroupNodeTitle = "GroupNodeTitle";
        /// <summary>
        /// Group node keys begin with GroupNode, which does not match the Graph prefix, so
        /// CompareGraphProperties leaves them out.
        /// </summary>
        public static string GroupNodeComment = "GroupNodeComment";
        public static string GroupNodeXPos = "GroupNodeXPos";
        public static string GroupNodeYPos = "GroupNodeYPos";
        public static string GroupNodeWidth = "GroupNodeWidth";
        public static string GroupNodeHeight = "GroupNodeHeight";
        public static string GroupNodeBackGroundColorA = "GroupNodeBackGroundColorA";
        public static string GroupNodeBackGroundColorR = "GroupNodeBackGroundColorR";
        public static string GroupNodeBackGroundColorG = "GroupNodeBackGroundColorG";
        public static string GroupNodeBackGroundColorB = "GroupNodeBackGroundColorB";
        public static string GroupNodeAutoFit = "GroupNodeAutoFit";

        // Node Properties

        public static string NodeValid = "NodeValid";
        /// <summary>
        /// The key text drops the Node prefix of the field name: NodeOperatorDisplayName stores
        /// OperatorDisplayName and NodeOperatorIdentifier stores OperatorIdentifier.
        /// </summary>
        public static string NodeOperatorDisplayName = "OperatorDisplayName";
        public static string NodeOperatorIdentifier = "OperatorIdentifier";
        public static string NodeCategory = "NodeCategory";
        public static string NodeDescription = "NodeDescription";
        public static string NodeDeprecatedStatus = "NodeDeprecatedStatus";
        public static string NodeDeprecatedMessage = "NodeDeprecatedMessage";
        public static string NodeIsGroupNode = "NodeIsGroupNode";
        public static string NodeIsConstant = "NodeIsConstant";
        public static string NodeConstantValue = "NodeConstantValue";
        public static string NodeIsOutput = "NodeIsOutput";
        public static string NodeIsInput = "NodeIsInput";
        public static string NodeInputNameProperty = "NodeInputNameProperty";
        public static string NodeInputMinValue = "NodeInputMinValue";
        public static string NodeInputMaxValue = "NodeInputMaxValue";
        public static string NodeInputDefaultValue = "NodeInputDefaultValue";
        public static string NodeIsInSystemUnits = "NodeIsInSystemUnits";
        public static string NodeWidth = "NodeWidth";
        public static string NodeHeight = "NodeHeight";
        public static string NodeIsClosed = "NodeIsClosed";
        public static string NodeXPos = "NodeXPos";
        public static string NodeYPos = "NodeYPos";
        public static string NodeIsCompound = "NodeIsCompound";
        public static string NodeInputNodeData = "NodeInputNodeData";

        // values for input node data property
        public static string InputNodeDataName = "InputNodeDataName";
        public static string InputNodeDataMin = "InputNodeDataMin";
        public static string InputNodeDataMax = "InputNodeDataMax";
        public static string InputNodeDataValue = "InputNodeDataValue";
        public static string InputNodeDataSystemUnits = "InputNodeDataSystemUnits";


        // Slot Properties
        public static string SlotUiName = "SlotUiName";
        public static string SlotCategory = "SlotCategory";
        public static string SlotValue = "SlotValue";
        public static string SlotValueType = "SlotValueType";
        /// <summary>
        /// Here too the text differs from the field name: SocketDataTypeDisplay stores
        /// SocketDataDisplay, so search for usages by field name, not by string.
        /// </summary>
        public static string SocketDataTypeDisplay = "SocketDataDisplay";
        public static string SocketDataType = "SocketDataType";
    }
}
