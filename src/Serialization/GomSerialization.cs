/*
 * Converts a GraphObjectModel to and from an XML tree. Saving walks the model once: a root element
 * with a structure-version attribute, then a meta_info block, then one node element per operator
 * node and per group node, then one connection element per connection. Loading checks the root,
 * reads the metadata, rebuilds each node (using an optional IOperatorContext to look up operator
 * definitions), and then rebuilds connections by looking up the already-loaded nodes by id. Nodes
 * must therefore be added to the model before any connection is read. A failure on a single node
 * or connection is logged on the model and skipped, while a failure in the metadata stops the
 * load. Element and attribute names all come from the nested XmlTags table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using ViperEngine.Resources;

namespace ViperEngine.Serialization
{
    /// <summary>
    /// Holds no state: every method is static, and the only shared data is the read-only tag table
    /// in XmlTags.
    /// </summary>
    public class GomSerialization
    {
        #region XML

        // Xml Serialization
        #region SaveToXml

        public static XElement SaveGraphObjectModelToXElement(GraphObjectModel graph)
        {
            // Builds a tree that LoadGraphObjectModelFromXElement can read back. The meta_info,
            // nodes and connections children are always added, even when empty, because
            // IsValidXElement on the load side requires all three. The graph is only read here,
            // never changed.
            XElement rootElement = new XElement(XmlTags.GraphXmlTag);
            // XmlVersion 0.5f formatted with "0.00" under the invariant culture gives "0.50",
            // never "0,50". The loader parses this back with the invariant format and compares it
            // with XmlVersion.
            rootElement.Add(new XAttribute(XmlTags.XmlStructureXmlTag, XmlTags.XmlVersion.ToString("0.00", NumberFormatInfo.InvariantInfo)));
            // The class id attribute is optional. When it is absent, LoadGraphInformationFromXml
            // gives the loaded graph a newly generated Guid.
            if (!string.IsNullOrEmpty(graph.GetGraphClassId()))
            {
                rootElement.Add(new XAttribute(XmlTags.ContentIdXmlTag, graph.GetGraphClassId()));
            }
            XElement metaInfo = new XElement(XmlTags.MetaInfoXmlTag);
            rootElement.Add(metaInfo);
            XElement graphAttributes = new XElement(XmlTags.GraphAttributesXmlTag);
            metaInfo.Add(graphAttributes);
            // The graph_version element carries two attributes: the unique guid here and the
            // normalised version number below.
            graphAttributes.Add(new XAttribute(XmlTags.UniqueGraphVersionGuidXmlTag, graph.GetGraphUniqueGuid()));
            Version v;
            // Used when the graph's version string is empty or does not parse as a System.Version.
            string versionString = "0.0.0";

            if (graph.GetGraphVersion() != "" && Version.TryParse(graph.GetGraphVersion().Trim(), out v)) {
                // A version without a build part, such as "1.2", is written with build 0.
                versionString = v.Major + "." + v.Minor + "." + Math.Max(v.Build, 0);
            }

            // This is always written, so a saved file always carries a three-part version that
            // GetVersionFromXml can parse.
            graphAttributes.Add(new XAttribute(XmlTags.GraphVersionXmlTag, versionString));

            // Each optional text element is written only when its value is non-empty, so an empty
            // value and an absent one read back the same way. A missing displayName makes the
            // loader fall back to the identifier.
            if (!string.IsNullOrEmpty(graph.GetGraphIdentifier())) {
                metaInfo.Add(new XElement(XmlTags.IdentifierXmlTag, graph.GetGraphIdentifier()));
            }

            if (!string.IsNullOrEmpty(graph.GetGraphDisplayName())) {
                metaInfo.Add(new XElement(XmlTags.DisplayNameXmlTag, graph.GetGraphDisplayName()));
            }

            if (!string.IsNullOrEmpty(graph.GetGraphAuthor())) {
                metaInfo.Add(new XElement(XmlTags.AuthorXmlTag, graph.GetGraphAuthor()));
            }

            if (!string.IsNullOrEmpty(graph.GetGraphCompany())) {
                metaInfo.Add(new XElement(XmlTags.CompanyXmlTag, graph.GetGraphCompany()));
            }

            if (!string.IsNullOrEmpty(graph.GetGraphCopyright())) {
                metaInfo.Add(new XElement(XmlTags.CopyrightXmlTag, graph.GetGraphCopyright()));
            }

            if (!string.IsNullOrEmpty(graph.GetGraphUrl()))
            {
                metaInfo.Add(new XElement(XmlTags.UrlXmlTag, graph.GetGraphUrl()));
            }

            if (!string.IsNullOrEmpty(graph.GetCategory()))
            {
                metaInfo.Add(new XElement(XmlTags.CategoryXmlTag, graph.GetCategory()));
            }

            if (!string.IsNullOrEmpty(graph.GetGraphDescription()))
            {
                metaInfo.Add(new XElement(XmlTags.DescriptionXmlTag, graph.GetGraphDescription()));
            }

            if (!string.IsNullOrEmpty(graph.GetCustomUi()))
            {
                metaInfo.Add(new XElement(XmlTags.CustomUiXmlTag, graph.GetCustomUi()));
            }

            // The three flags below are written only when true. The loader resets each flag to
            // false and overrides it only when the element text parses as a boolean, so omitting a
            // flag means false.
            if (graph.GetIsSimulationGraph())
            {
                metaInfo.Add(new XElement(XmlTags.SimulationXmlTag, graph.GetIsSimulationGraph()));
            }

            if (graph.GetGraphEditorButtonUi())
            {
                metaInfo.Add(new XElement(XmlTags.GraphEditorButtonXmlTag, graph.GetGraphEditorButtonUi()));
            }

            if (graph.GetGraphDeprecatedStatus())
            {
                metaInfo.Add(new XElement(XmlTags.DeprecatedStatus, graph.GetGraphDeprecatedStatus()));
            }

            if (!string.IsNullOrEmpty(graph.GetGraphDeprecatedMessage()))
            {
                metaInfo.Add(new XElement(XmlTags.DeprecatedMessage, graph.GetGraphDeprecatedMessage()));
            }

            XElement nodesElement = new XElement(XmlTags.NodesXmlTag);
            rootElement.Add(nodesElement);
            // Only nodes with a non-empty operator identifier are written. Nodes without one are
            // left out of the file entirely.
            foreach (KeyValuePair<long, Node> pair in graph.Nodes) {
                Node n = pair.Value;

                if (!string.IsNullOrEmpty(n.GetOperatorIdentifier()))
                {
                    XElement nodeElement = new XElement(XmlTags.NodeXmlTag);
                    nodesElement.Add(nodeElement);
                    nodeElement.Add(new XAttribute(XmlTags.OperatorXmlTag, n.GetOperatorIdentifier()));
                    // The node id is written so connection elements can refer to the node by it.
                    // The loader parses this attribute back as an int.
                    nodeElement.Add(new XAttribute(XmlTags.NodeIdXmlTag, n.GetNodeId()));
                    // Constant is checked before input, so a node that reports both writes only
                    // the constant value attribute.
                    if (n.GetIsConstantNode()) {
                        InputNodeData ind = n.GetInputNodeData();

                        // The constant's value is written with no emptiness check, unlike the
                        // input fields below.
                        nodeElement.Add(new XAttribute(XmlTags.ConstantValueXmlTag, ind.GetValue()));
                    }
                    else if (n.GetIsInputNode()) {
                        // For input nodes, each field is written only when non-empty (or, for
                        // system units, only when true), so LoadNode simply leaves absent fields
                        // at their defaults.
                        InputNodeData ind = n.GetInputNodeData();
                        // name cannot be string.empty
                        if (!string.IsNullOrEmpty(ind.GetName())) {
                            nodeElement.Add(new XAttribute(XmlTags.NameXmlTag, ind.GetName()));
                        }

                        if (!string.IsNullOrEmpty(ind.GetMin())) {
                            nodeElement.Add(new XAttribute(XmlTags.MinValueXmlTag, ind.GetMin()));
                        }

                        if (!string.IsNullOrEmpty(ind.GetMax())) {
                            nodeElement.Add(new XAttribute(XmlTags.MaxValueXmlTag, ind.GetMax()));
                        }

                        if (!string.IsNullOrEmpty(ind.GetValue()))
                        {
                            nodeElement.Add(new XAttribute(XmlTags.DefaultValueXmlTag, ind.GetValue()));
                        }

                        if (ind.GetUseSystemUnits()) {
                            nodeElement.Add(new XAttribute(XmlTags.SystemUnitsXmlTag, ind.GetUseSystemUnits()));
                        }
                    }

                    // The int casts truncate toward zero. For example, an X of 12.7 and a Y of
                    // -3.9 give "12:-3". The "x:y" form is read back by
                    // ParseColonSeparatedIntegers.
                    string posStr = ((int)n.GetXPos()) + ":" + ((int)n.GetYPos());
                    nodeElement.Add(new XAttribute(XmlTags.PositionXmlTag, posStr));

                    // Size uses the same truncated "width:height" form as the position.
                    string szStr = ((int)n.GetWidth()) + ":" + ((int)n.GetHeight());
                    nodeElement.Add(new XAttribute(XmlTags.SizeXmlTag, szStr));

                    // collapsed
                    if (n.GetIsClosed()) {
                        // A closed node is marked with "1", and an open node omits the attribute.
                        // The loader treats any non-zero integer as closed.
                        nodeElement.Add(new XAttribute(XmlTags.IsClosedXmlTag, 1));
                    }
                }
            }

            // Group nodes are written after operator nodes, as node elements in the same list.
            // They are told apart by a groupnode attribute holding the title instead of an
            // operator attribute.
            foreach (KeyValuePair<long, GroupNode> pair in graph.GroupNodes)
            {
                GroupNode n = pair.Value;

                XElement nodeElement = new XElement(XmlTags.NodeXmlTag);

                nodesElement.Add(nodeElement);

                nodeElement.Add(new XAttribute(XmlTags.GroupNodeXmlTag, n.GetTitle()));

                nodeElement.Add(new XAttribute(XmlTags.NodeIdXmlTag, n.GetNodeId()));

                string posStr = ((int)n.GetXPos()) + ":" + ((int)n.GetYPos());
                nodeElement.Add(new XAttribute(XmlTags.PositionXmlTag, posStr));

                string szStr = ((int)n.GetWidth()) + ":" + ((int)n.GetHeight());
                nodeElement.Add(new XAttribute(XmlTags.SizeXmlTag, szStr));

                // Each colour channel is written as two uppercase hex digits.
                n.GetBackgroundColor(out int r, out int g, out int b, out int a);
                // For example, r=255, g=128, b=0, a=255 gives "#FF8000FF". That is nine
                // characters, which is the exact length LoadGroupNode requires before it reads a
                // colour.
                string hex = '#' + r.ToString("X2") + g.ToString("X2") + b.ToString("X2") +a.ToString("X2");
                nodeElement.Add(new XAttribute(XmlTags.BackgroundColorXmlTag, hex));

                if (n.GetAutoFitToContent()) {
                    // This writes "True"; the loader reads it back with Boolean.TryParse, which
                    // ignores case.
                    nodeElement.Add(new XAttribute(XmlTags.AutoFitToContentXmlTag, true.ToString()));
                }

                if (!string.IsNullOrEmpty(n.GetComment())) {
                    nodeElement.Add(new XElement(XmlTags.CommentXmlTag, n.GetComment()));
                }

                // Contained ids are comma-joined into a nested nodes element, for example
                // "3,7,12". This reuses the same tag name as the top-level nodes list.
                if (n.GetAllContainedNodeIds().Length > 0) {
                    IEnumerable<string> ids = n.GetAllContainedNodeIds().Select(id => id.ToString());
                    nodeElement.Add(new XElement(XmlTags.NodesXmlTag, string.Join(",", ids)));
                }
            }

            XElement conns = new XElement(XmlTags.ConnectionsXmlTag);
            rootElement.Add(conns);
            // Each connection is written as four numeric attributes. The source side is stored as
            // a port number and the destination side as a raw slot index.
            foreach (Connection connection in graph.GetConnections())
            {
                XElement c = new XElement(XmlTags.ConnectionXmlTag);
                conns.Add(c);
                long sourceNodeId = connection.GetSourceSocket().NodeId;
                long destNodeId = connection.GetDestinationSocket().NodeId;
                int destSlotIndex = connection.GetDestinationSocket().SlotIndex;
                // The source node is looked up so its slot index can be turned into a port number.
                Node node = graph.GetNode(sourceNodeId);
                int srcSlotIdx = 0;
                // The port number counts how many output-socket slots come before the source slot.
                // For example, with slot 0 input-only, slot 1 with an output, and slot 2 with an
                // output being the source, srcSlotIdx ends at 1. Null slots and slots without an
                // output socket are not counted. If no slot matches, the result is the total
                // number of output slots.
                for (int idx = 0; idx < node.GetSlotCount(); ++idx) {
                    Slot slot = node.GetSlot(idx);
                    if (slot != null && slot.HasOutputSocket()) {
                        if (slot.GetSlotIndex() == connection.GetSourceSocket().SlotIndex) {
                            break;
                        }
                        ++srcSlotIdx;
                    }
                }

                c.Add(new XAttribute(XmlTags.SourceNodeXmlTag, sourceNodeId));
                c.Add(new XAttribute(XmlTags.DestNodeXmlTag, destNodeId));
                c.Add(new XAttribute(XmlTags.SourcePortXmlTag, srcSlotIdx));
                // The destination is stored as the socket's own SlotIndex. LoadConnectionElement
                // passes this straight to GetSlot.
                c.Add(new XAttribute(XmlTags.DestPortXmlTag, destSlotIndex));
            }

            return rootElement;
        }

        #endregion
        #region LoadFromXml

        /// <summary>
        /// Fills gom from graphXml in a fixed order. First it validates the root. Then it checks
        /// the structure version, which only logs on a mismatch. Then it loads the metadata, which
        /// throws on failure. Then it loads every node, and finally every connection, but only when
        /// a context is given. The nodes-before-connections order is required because
        /// LoadConnectionElement finds its endpoints through gom.GetNode.
        /// </summary>
        public static void LoadGraphObjectModelFromXElement(GraphObjectModel gom, GraphXML graphXml, IOperatorContext context = null)
        {
            XElement element = graphXml.xElement;

            // A root with the wrong name, or missing any of the meta_info, nodes or connections
            // children, aborts the load before anything is added to gom.
            if (!IsValidXElement(element))
                throw new Exception(ViperEngine.Resources.Resource.NotProceduralContentGraph);

            XAttribute verAttr = element.Attribute(XmlTags.XmlStructureXmlTag);
            if (verAttr != null) {
                float fileVersion;
                // "0.50" parses to exactly 0.5, which matches XmlVersion. Single.Epsilon is the
                // smallest positive float, so any real difference counts as a mismatch. A mismatch
                // is only logged and loading goes on. A missing or unparseable attribute skips the
                // check altogether.
                bool ok = float.TryParse(verAttr.Value, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out fileVersion);
                if (ok && Math.Abs(fileVersion - XmlTags.XmlVersion) > Single.Epsilon) {
                    string mcgLoadErrorMessage = string.Format(Resource.UnsupportedMCGFileVersion, XmlTags.XmlVersion.ToString("0.00", NumberFormatInfo.InvariantInfo), fileVersion);
                    gom.LogError(string.Format(Resource.FailedToLoadGraph, mcgLoadErrorMessage));
                }
            }

            // Exceptions from here are not caught. A file with no identifier therefore stops the
            // load before any node is added.
            LoadGraphInformationFromXml(element, gom);

            XElement nodes = element.Element(XmlTags.NodesXmlTag);
            if (nodes != null)
            {
                // Every child element is tried, whatever its name. LoadNodeElement throws for
                // elements that are not node elements, and that error is logged here.
                foreach (XElement operatorElement in nodes.Elements())
                {
                    try
                    {
                        if (operatorElement != null)
                        {
                            LoadNodeElement(operatorElement, gom, context);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing node is logged and skipped, so later nodes still load.
                        // Connections that refer to the skipped node will then fail their own
                        // lookup.
                        gom.LogError(string.Format(Resource.DeserializingNodeError, ex.Message));
                    }
                }
            }

            // Connections
            if (context != null)
            {
                // Without a context, connections are not read at all. LoadNode also builds no
                // operator slots in that case, so a connection would have no sockets to attach to.
                XElement connections = element.Element(XmlTags.ConnectionsXmlTag);
                if (connections != null)
                {
                    foreach (XElement connElement in connections.Elements())
                    {
                        try
                        {
                            // Each connection is loaded in its own try block, so one bad
                            // connection does not stop the rest.
                            LoadConnectionElement(connElement, gom);
                        }
                        catch (Exception ex)
                        {
                            gom.LogError(string.Format(Resource.DeserializingConnectionError, ex.Message));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks only the structure: the root name and the presence of the three child elements,
        /// which may be empty. The version attribute is not checked here.
        /// </summary>
        static bool IsValidXElement(XElement x)
        {
            return x != null && x.Name == XmlTags.GraphXmlTag
                && x.Element(XmlTags.NodesXmlTag) != null
                && x.Element(XmlTags.ConnectionsXmlTag) != null 
                && x.Element(XmlTags.MetaInfoXmlTag) != null;
        }

        // load meta data
        public static void LoadGraphInformationFromXml(XElement rootElement, GraphObjectModel gom)
        {
            // A fresh Guid is the fallback, because GetClassIdFromXml leaves the ref value
            // untouched when the uuid attribute is missing or malformed. A file saved without a
            // class id therefore gets a different id each time it is loaded.
            Guid classId = Guid.NewGuid();
            GetClassIdFromXml(rootElement, ref classId);
            gom.SetGraphClassId(classId.ToString());

            // Get the identifier from the XML MCG file
            string identifier = GetIdentifierFromXml(rootElement);
            // The identifier is the only required field. An empty or missing one throws, while a
            // whitespace-only one passes this check.
            if (string.IsNullOrEmpty(identifier)) {
                throw new Exception(Resource.FailedToLoadGraphNameNotFound);
            }
            gom.SetGraphIdentifier(identifier);

            //getting Meta Info Element
            XElement metaInfoElement = rootElement.Element(XmlTags.MetaInfoXmlTag);
            // This is reachable only when the method is called directly.
            // LoadGraphObjectModelFromXElement has already required meta_info through
            // IsValidXElement.
            if (metaInfoElement == null) {
                throw new Exception(Resource.FailedToLoadGraphInfo);
            }

            //getting displayName Element
            XElement displayNameElement = metaInfoElement.Element(XmlTags.DisplayNameXmlTag);
            // A missing displayName falls back to the identifier. A present but empty displayName
            // is kept as empty.
            if (displayNameElement == null) {
                //set DisplayName == Identifier value
                gom.SetGraphDisplayName(identifier);
            }
            else {
                gom.SetGraphDisplayName(displayNameElement.Value);
            }

            // Get the version number from the XML MCG file
            gom.SetGraphVersion(GetVersionFromXml(rootElement).ToString());
            // Get the GUID from the XML MCG file
            gom.SetGraphUniqueGuid(GetGraphVersionGuid(rootElement).ToString());

            //getting category
            XElement categoryElement = metaInfoElement.Element(XmlTags.CategoryXmlTag);
            if (categoryElement != null) {
                gom.SetCategory(categoryElement.Value.Trim());
            }

            //getting customized UI
            XElement customUiElement = metaInfoElement.Element(XmlTags.CustomUiXmlTag);
            if (customUiElement != null) {
                gom.SetCustomUi(customUiElement.Value.Trim());
            }

            // Set always to false to prevent it from overwriting newly saved MCG files with simulation
            gom.SetIsSimulationGraph(false);
            // getting simulation data
            XElement simulationElement = metaInfoElement.Element(XmlTags.SimulationXmlTag);
            // Only text that Boolean.TryParse accepts, such as "true" or "False", overrides the
            // false set just above. Any other text leaves the flag false.
            bool isSimulationGraph;
            if (simulationElement != null && Boolean.TryParse(simulationElement.Value.Trim(), out isSimulationGraph)) {
                gom.SetIsSimulationGraph(isSimulationGraph);
            }

            // Follows the same reset-then-parse pattern as the simulation flag, so a missing or
            // malformed element means false.
            gom.SetGraphEditorButtonUi(false);
            XElement graphEditorButtonElement = metaInfoElement.Element(XmlTags.GraphEditorButtonXmlTag);
            bool graphEditorButtonVal;
            if (graphEditorButtonElement != null && Boolean.TryParse(graphEditorButtonElement.Value.Trim(), out graphEditorButtonVal)) {
                gom.SetGraphEditorButtonUi(graphEditorButtonVal);
            }

            //getting author
            XElement authorElement = metaInfoElement.Element(XmlTags.AuthorXmlTag);
            if (authorElement != null) {
                gom.SetGraphAuthor(authorElement.Value);
            }

            //getting company
            XElement companyElement = metaInfoElement.Element(XmlTags.CompanyXmlTag);
            if (companyElement != null) {
                gom.SetGraphCompany(companyElement.Value);
            }

            //getting copyright
            XElement copyrightElement = metaInfoElement.Element(XmlTags.CopyrightXmlTag);
            if (copyrightElement != null) {
                gom.SetGraphCopyright(copyrightElement.Value);
            }

            //getting url
            XElement urlElement = metaInfoElement.Element(XmlTags.UrlXmlTag);
            if (urlElement != null) {
                gom.SetGraphUrl(urlElement.Value);
            }

            // getting description
            XElement descriptionElement = metaInfoElement.Element(XmlTags.DescriptionXmlTag);
            if (descriptionElement != null) {
                gom.SetGraphDescription(descriptionElement.Value);
            }

            // getting deprecated
            XElement deprecatedElement = metaInfoElement.Element(XmlTags.DeprecatedStatus);
            // The deprecated flag is reset first and then overridden only by parseable boolean
            // text, like the other flags.
            gom.SetGraphDeprecatedStatus(false); // prime with default
            bool deprecatedStatus;
            if (deprecatedElement != null && Boolean.TryParse(deprecatedElement.Value.Trim(), out deprecatedStatus)) {
                gom.SetGraphDeprecatedStatus(deprecatedStatus);
            }

            // getting deprecated message
            XElement deprecatedMessageElement = metaInfoElement.Element(XmlTags.DeprecatedMessage);
            if (deprecatedMessageElement != null) {
                gom.SetGraphDeprecatedMessage(deprecatedMessageElement.Value);
            }
        }

        /// <summary>
        /// Returns true and writes classId only when the uuid attribute exists and parses as a
        /// Guid. Otherwise it returns false and leaves the caller's value as it was.
        /// </summary>
        public static bool GetClassIdFromXml(XElement rootElement, ref Guid classId)
        {
            XAttribute uuidAttr = rootElement.Attribute(XmlTags.ContentIdXmlTag);

            if (uuidAttr == null || !Guid.TryParse(uuidAttr.Value, out Guid parsed))
                return false;
            classId = parsed;
            return true;
        }
        
        /// <summary>
        /// Reads the number attribute of meta_info/graph_version. If any step is missing or the
        /// text does not parse, it returns new Version(), whose ToString is "0.0". A value saved as
        /// "1.2" comes back as "1.2.0", because the saver always writes three parts.
        /// </summary>
        public static Version GetVersionFromXml(XElement rootElement)
        {
            XElement metaInfo = rootElement.Element(XmlTags.MetaInfoXmlTag);
            if (metaInfo != null) {
                XElement graphAttributes = metaInfo.Element(XmlTags.GraphAttributesXmlTag);
                if (graphAttributes != null) {
                    XAttribute graphVerAttr = graphAttributes.Attribute(XmlTags.GraphVersionXmlTag);
                    Version version;
                    // Version.TryParse needs two to four dot-separated parts, so text like "1"
                    // fails and falls through to the default.
                    if (graphVerAttr != null && Version.TryParse(graphVerAttr.Value.Trim(), out version)) {
                        return version;
                    }
                }
            }
            return new Version();
        }

        /// <summary>
        /// Returns the guid attribute of meta_info/graph_version. Any missing element, missing
        /// attribute or unparseable value yields Guid.Empty.
        /// </summary>
        public static Guid GetGraphVersionGuid(XElement rootElement)
        {
            XElement metaInfo = rootElement.Element(XmlTags.MetaInfoXmlTag);
            if (metaInfo != null) {
                XElement graphAttributes = metaInfo.Element(XmlTags.GraphAttributesXmlTag);
                if (graphAttributes != null) {
                    XAttribute graphGuidAttr = graphAttributes.Attribute(XmlTags.UniqueGraphVersionGuidXmlTag);
                    Guid guid;
                    if (graphGuidAttr != null && Guid.TryParse(graphGuidAttr.Value.Trim(), out guid)) {
                        return guid;
                    }
                    else {
                        return Guid.Empty;
                    }
                }
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Returns the identifier element's text untrimmed, or string.Empty when meta_info or the
        /// identifier element is missing. The caller treats empty as fatal.
        /// </summary>
        public static string GetIdentifierFromXml(XElement rootElement)
        {
            XElement metaInfo = rootElement.Element(XmlTags.MetaInfoXmlTag);
            if (metaInfo != null)
            {
                XElement graphNameElement = metaInfo.Element(XmlTags.IdentifierXmlTag);
                if (graphNameElement != null)
                {
                    return graphNameElement.Value;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Dispatches on attributes. An operator attribute makes this an operator node, and
        /// otherwise a groupnode attribute makes it a group node. If an element has both, it loads
        /// as an operator node.
        /// </summary>
        public static void LoadNodeElement(XElement nodeElement, GraphObjectModel gom, IOperatorContext context = null)
        {
            // Non-node elements throw. LoadGraphObjectModelFromXElement catches and logs this,
            // which is how stray children of the nodes list are skipped.
            if (nodeElement == null || nodeElement.Name != XmlTags.NodeXmlTag) {
                throw new ArgumentException(Resource.ExpectedNodeElement);
            }

            XAttribute operatorIdAttr = nodeElement.Attribute(XmlTags.OperatorXmlTag);
            XAttribute groupNodeIdAttr = nodeElement.Attribute(XmlTags.GroupNodeXmlTag);

            if (operatorIdAttr != null) {
                LoadNode(nodeElement, gom, context);
            } else if (groupNodeIdAttr != null) {
                LoadGroupNode(nodeElement, gom);
            } else {
                throw new ArgumentException(Resource.MissingNodeIdentifier);
            }
        }

        /// <summary>
        /// Builds one operator node and always adds it to gom, even when invalid. This lets
        /// connections find it by id, though LoadConnectionElement then refuses to connect to it.
        /// </summary>
        private static void LoadNode(XElement operatorElement, GraphObjectModel gom, IOperatorContext context = null)
        {
            if (operatorElement == null) {
                return;
            }

            // Create a new node.  This will have an empty output slot and the invalid node has no inputs 
            Node node = new Node();
            node.SetValidity(false); // only becomes valid once we're able to see that the node exists in the OperatorState

            // Becomes true when the operator attribute is missing or the context does not know the
            // operator. The node becomes valid only if this stays false.
            bool hasError = false;

            // operator identifier
            XAttribute operatorIdAttr = operatorElement.Attribute(XmlTags.OperatorXmlTag);
            // LoadNodeElement calls this only when the operator attribute exists, so the else
            // branch does not fire on that path.
            if (operatorIdAttr != null) {
                node.SetOperatorIdentifier(operatorIdAttr.Value);
            }
            else {
                hasError = true;
            }

            // id
            XAttribute idAttr = operatorElement.Attribute(XmlTags.NodeIdXmlTag);
            if (idAttr != null) {
                int nodeId;
                // The id is parsed as an int. Non-numeric text, or a value outside the int range,
                // leaves the node with whatever id Node has by default.
                if (int.TryParse(idAttr.Value, out nodeId)) {
                    node.SetNodeId(nodeId);
                }
            }

            // position
            XAttribute positionAttr = operatorElement.Attribute(XmlTags.PositionXmlTag);
            if (positionAttr != null) {
                int xpos;
                int ypos;
                // A malformed value such as "12.5:3" or "1:2:3" leaves the position unchanged.
                if (ParseColonSeparatedIntegers(positionAttr.Value, out xpos, out ypos)) {
                    node.SetXPos(xpos);
                    node.SetYPos(ypos);
                }
            }

            // size
            XAttribute sizeAttr = operatorElement.Attribute(XmlTags.SizeXmlTag);
            if (sizeAttr != null) {
                int width;
                int height;
                if (ParseColonSeparatedIntegers(sizeAttr.Value, out width, out height)) {
                    node.SetWidth(width);
                    node.SetHeight(height);
                }
            }

            // isClosed
            XAttribute isClosedAttr = operatorElement.Attribute(XmlTags.IsClosedXmlTag);
            node.SetIsClosed(false); // prime with a default
            int isClosed;
            // Any non-zero integer marks the node closed. For example, "1" and "-2" both close it,
            // while "0" or non-numeric text leave it open.
            if (isClosedAttr != null && int.TryParse(isClosedAttr.Value, out isClosed) && isClosed != 0) {
                node.SetIsClosed(true);
            }
            
            // Without a context, the node gets no slots from an operator definition. It is still
            // marked valid if it had an operator attribute.
            if (context != null) {
                if (context.HasOp(node.GetOperatorIdentifier())) {
                    // Build a new node off of the operator definition
                    ViperOp op = context.GetOp(node.GetOperatorIdentifier());

                    // Update all the Slots, Inputs and Outputs
                    GomUtilities.UpdateGomNodeWithOp(node, op);

                    // input specific data
                    if (op is ViperInputBaseOp) {

                        // Input operators get fresh InputNodeData filled from the attributes. The
                        // name, min and max values are stored untrimmed here, unlike in
                        // ConstructInvalidNode. Attributes that are missing leave the
                        // InputNodeData defaults.
                        InputNodeData inputNodeData = new InputNodeData();
                        node.SetInputNodeData(inputNodeData);

                        XAttribute nameAttr = operatorElement.Attribute(XmlTags.NameXmlTag);
                        if (nameAttr != null) {
                            inputNodeData.SetName(nameAttr.Value);
                        }

                        XAttribute minAttr = operatorElement.Attribute(XmlTags.MinValueXmlTag);
                        if (minAttr != null) {
                            inputNodeData.SetMin(minAttr.Value);
                        }

                        XAttribute maxAttr = operatorElement.Attribute(XmlTags.MaxValueXmlTag);
                        if (maxAttr != null) {
                            inputNodeData.SetMax(maxAttr.Value);
                        }

                        XAttribute defaultValueAttr = operatorElement.Attribute(XmlTags.DefaultValueXmlTag);
                        if (defaultValueAttr != null) {
                            inputNodeData.SetValue(defaultValueAttr.Value);
                        }

                        XAttribute systemAttr = operatorElement.Attribute(XmlTags.SystemUnitsXmlTag);
                        bool systemUnits;
                        // System units are set only when the text parses as a boolean. The saver
                        // writes this attribute only when it is true.
                        if (systemAttr != null && Boolean.TryParse(systemAttr.Value, out systemUnits)) {
                            inputNodeData.SetUseSystemUnits(systemUnits);
                        }
                    }
                    else if (op is ViperConstantOp) {
                            // Constant operators read only the value attribute, into a fresh
                            // InputNodeData.
                            InputNodeData inputNodeData = new InputNodeData();
                            node.SetInputNodeData(inputNodeData);

                            XAttribute constantValAttr = operatorElement.Attribute(XmlTags.ConstantValueXmlTag);
                            if (constantValAttr != null) {
                                inputNodeData.SetValue(constantValAttr.Value);
                            }
                    }
                }
                else {
                    // An unknown operator marks the node invalid, but its saved data is kept
                    // through ConstructInvalidNode rather than being discarded.
                    hasError = true;
                    // There is a missing operator but we still need to load connection information.  
                    // We will add in the output socket so that the connection can find it and make a generic node. 
                    ConstructInvalidNode(node, operatorElement);
                }
            }

            // The node is marked valid only after a known operator was found, or when no context
            // was given and the operator attribute was present.
            if (!hasError) {
                node.SetValidity(true);
            }
            
            // The node is added last, after all of its data has been filled in.
            gom.AddNode(node);
        }

        /// <summary>
        /// Parses exactly two colon-separated integers. For example, "120:-40" gives x=120 and
        /// y=-40 and returns true. Any other shape, such as "12.5:3" or "5", returns false with
        /// both outputs set to 0, and callers then ignore the outputs.
        /// </summary>
        private static bool ParseColonSeparatedIntegers(string str, out int x, out int y)
        {
            x = 0;
            y = 0;
            string[] delimited = str.Split(':');
            int xa;
            int yb;
            if (delimited.Length == 2 && int.TryParse(delimited[0], out xa) && int.TryParse(delimited[1], out yb)) {
                x = xa;
                y = yb;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps an unknown operator's saved data on the node. Because the operator's kind is
        /// unknown, both the input fields and the constant value are copied onto the node's
        /// existing InputNodeData.
        /// </summary>
        static void ConstructInvalidNode(Node node, XElement operatorElement)
        { 
            // operator
            XAttribute operatorIdAttr = operatorElement.Attribute(XmlTags.OperatorXmlTag);
            if (operatorIdAttr != null) {
                node.SetOperatorIdentifier(operatorIdAttr.Value);
                // With no operator definition to supply a display name, the identifier itself is
                // used for display.
                node.SetOperatorDisplayName(operatorIdAttr.Value);
            }

            XAttribute nameAttr = operatorElement.Attribute(XmlTags.NameXmlTag);
            XAttribute minAttr = operatorElement.Attribute(XmlTags.MinValueXmlTag);
            XAttribute maxAttr = operatorElement.Attribute(XmlTags.MaxValueXmlTag);
            XAttribute defaultValueAttr = operatorElement.Attribute(XmlTags.DefaultValueXmlTag);
            XAttribute systemAttr = operatorElement.Attribute(XmlTags.SystemUnitsXmlTag);
            XAttribute constantValAttr = operatorElement.Attribute(XmlTags.ConstantValueXmlTag);

            InputNodeData inputNodeData = node.GetInputNodeData();

            // name info
            if (nameAttr != null) {
                // The name, min and max values are trimmed here, while the default and constant
                // values are kept as written.
                inputNodeData.SetName(nameAttr.Value.Trim());
            }
            if (minAttr != null) {
                inputNodeData.SetMin(minAttr.Value.Trim());
            }
            if (maxAttr != null) {
                inputNodeData.SetMax(maxAttr.Value.Trim());
            }
            if (defaultValueAttr != null) {
                inputNodeData.SetValue(defaultValueAttr.Value);
            }
            bool systemUnits;
            if (systemAttr != null && Boolean.TryParse(systemAttr.Value, out systemUnits)) {
                inputNodeData.SetUseSystemUnits(systemUnits);
            }
            // Set after the default value, so when both attributes are present the constant value
            // wins.
            if (constantValAttr != null) {
                inputNodeData.SetValue(constantValAttr.Value);
            }

            // Add back placeholder info
            GomUtilities.SetupNodeOutputSlots(node);
            // Keeps the node invalid after the placeholder output slots are added. Its validity
            // stays false in LoadNode because hasError is already set.
            node.SetValidity(false);		
        }

        /// <summary>
        /// Builds one group node from a node element carrying a groupnode attribute, and adds it
        /// through AddGroupNode, separately from operator nodes.
        /// </summary>
        static void LoadGroupNode(XElement operatorElement, GraphObjectModel gom)
        {
            if (operatorElement == null) {
                return;
            }

            GroupNode gn = new GroupNode();

            XAttribute idAttr = operatorElement.Attribute(XmlTags.NodeIdXmlTag);
            if (idAttr != null) {
                int nodeId;
                // The id is read as an int, like operator node ids, so an out-of-range or
                // non-numeric id leaves the default.
                if (int.TryParse(idAttr.Value, out nodeId)) {
                    gn.SetNodeId(nodeId);
                }
            }

            XAttribute titleAttr = operatorElement.Attribute(XmlTags.GroupNodeXmlTag);
            if (titleAttr != null) {
                gn.SetTitle(titleAttr.Value);
            }

            XAttribute positionAttr = operatorElement.Attribute(XmlTags.PositionXmlTag);
            if (positionAttr != null) {
                int xpos;
                int ypos;
                if (ParseColonSeparatedIntegers(positionAttr.Value, out xpos, out ypos)) {
                    gn.SetXPos(xpos);
                    gn.SetYPos(ypos);
                }
            }

            XAttribute sizeAttr = operatorElement.Attribute(XmlTags.SizeXmlTag);
            if (sizeAttr != null) {
                int width;
                int height;
                if (ParseColonSeparatedIntegers(sizeAttr.Value, out width, out height)) {
                    gn.SetWidth(width);
                    gn.SetHeight(height);
                }
            }

            XAttribute bgColorAttr = operatorElement.Attribute(XmlTags.BackgroundColorXmlTag);
            if (bgColorAttr != null) {
                // Only trimmed text of exactly nine characters is read, such as "#FF8000FF". Any
                // other length keeps the group node's default colour.
                if (bgColorAttr.Value.Trim().Length == 9) {
                    // Removing "#" leaves the eight hex digits, for example "FF8000FF". Each
                    // channel is then read from its own two-character slice.
                    string hex = bgColorAttr.Value.Trim().Replace("#", "");
                    byte r, g, b, a;
                    // A channel whose two characters are not valid hex is read as 0. For example,
                    // "#GG8000FF" gives r=0 while the other channels still parse.
                    Byte.TryParse(hex.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out r);
                    Byte.TryParse(hex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out g);
                    Byte.TryParse(hex.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b);
                    Byte.TryParse(hex.Substring(6, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out a);
                    gn.SetBackgroundColor(r, g, b, a);
                }
            }

            XElement commentElement = operatorElement.Element(XmlTags.CommentXmlTag);
            if (commentElement != null) {
                gn.SetComment(commentElement.Value);
            }
            
            XAttribute fitAttr = operatorElement.Attribute(XmlTags.AutoFitToContentXmlTag);
            // Auto-fit is set only when the attribute parses as a boolean. Otherwise the group
            // node keeps its own default.
            bool fit = false; 
            if (fitAttr != null && Boolean.TryParse(fitAttr.Value, out fit)) {
                gn.SetAutoFitToContent(fit);
            }

            XElement nodes = operatorElement.Element(XmlTags.NodesXmlTag);
            if (nodes != null)
            {
                // "3,7,12" yields three ids. Empty text splits into one empty string, which fails
                // to parse and adds nothing. Int64.TryParse also accepts surrounding spaces, so
                // "3, 7" works too.
                string[] nodeIds = nodes.Value.Trim().Split(',');
                foreach (string sId in nodeIds) {
                    long id;
                    // Non-numeric entries are skipped without an error. The ids are not checked
                    // against the loaded nodes.
                    if (Int64.TryParse(sId, out id)) {
                        gn.AddNodeIdToGroupBox(id);
                    }
                }
            }

            gom.AddGroupNode(gn);
        }

        /// <summary>
        /// Rebuilds one connection, or throws. Every failure is thrown as an exception, which
        /// LoadGraphObjectModelFromXElement logs before moving on to the next connection.
        /// </summary>
        public static void LoadConnectionElement(XElement conn, GraphObjectModel gom)
        {
            if (conn == null) {
                return;
            }

            XAttribute sourceNodeIdAttr = conn.Attribute(XmlTags.SourceNodeXmlTag);
            XAttribute slotIdxAttr = conn.Attribute(XmlTags.SourcePortXmlTag);
            XAttribute destNodeIdAttr = conn.Attribute(XmlTags.DestNodeXmlTag);
            XAttribute destSlotIdxAttr = conn.Attribute(XmlTags.DestPortXmlTag);

            // A missing attribute throws with the element's XML text as the message, so the log
            // shows the whole bad element.
            if (sourceNodeIdAttr == null || slotIdxAttr == null || destNodeIdAttr == null || destSlotIdxAttr == null) {
                throw new Exception(conn.ToString());
            }

            long sourceNodeId;
            int slotIdx;
            long destNodeId;
            int destSlotIdx;
            if (!long.TryParse(sourceNodeIdAttr.Value, out sourceNodeId) 
                || !int.TryParse(slotIdxAttr.Value, out slotIdx)
                || !long.TryParse(destNodeIdAttr.Value, out destNodeId)
                || !int.TryParse(destSlotIdxAttr.Value, out destSlotIdx)) {
                throw new Exception(conn.ToString());
            }

            // The source port must be 0 or 1, because it selects one of two output slot categories
            // below. Any other value is rejected.
            if (slotIdx < 0 || slotIdx > 1) {
                throw new Exception(string.Format(Resource.SourcePortInvalid, slotIdx));
            }

            if (destSlotIdx < 0) {
                throw new Exception(string.Format(Resource.DestinationPortInvalid, destSlotIdx));
            }

            // Both endpoints must already be in gom, which is why nodes are loaded first.
            Node sourceNode = gom.GetNode(sourceNodeId);
            Node destNode = gom.GetNode(destNodeId);
            if (sourceNode == null || destNode == null) {
                throw new Exception(conn.ToString());
            }

            // A node is invalid when its operator is unknown or its operator attribute is missing.
            // Connections to or from invalid nodes are rejected, even though ConstructInvalidNode
            // gave them output slots.
            if (sourceNode.GetValidity() == false || destNode.GetValidity() == false) {
                throw new Exception(Resource.SourceOrDestinationNodeWasInvalid);
            }

            Slot sourceSlot = null;
            Socket sourceSocket = null;
            // Port 0 takes the node's Value-category slot and port 1 its Function-category slot.
            if (slotIdx == 0) {
                sourceSlot = sourceNode.GetSlotByCategory(Slot.SlotCategories.Value); 
            }
            else if (slotIdx == 1) {
                sourceSlot = sourceNode.GetSlotByCategory(Slot.SlotCategories.Function);
            }
            if (sourceSlot != null) {
                sourceSocket = sourceSlot.GetOutputSocket();
            }
            
            Socket destSocket = null;
            Slot destSlot = destNode.GetSlot(destSlotIdx);
            // The destination index is used directly as a slot index. The slot must exist and be
            // of category None.
            if (destSlot == null || destSlot.GetSlotCategory() != Slot.SlotCategories.None) {
                // Destination can only connect for Slot_None
                throw new Exception(conn.ToString());
            }

            destSocket = destSlot.GetInputSocket();

            // The source socket is null when the node has no slot of the chosen category, or that
            // slot has no output socket.
            if (sourceSocket == null || destSocket == null) {
                throw new Exception(conn.ToString());
            }

            Connection newConnection = new Connection(sourceSocket, destSocket);
            // Only a connection that passed every check reaches the model.
            gom.AddConnection(newConnection);
        }

        #endregion
        #region Xml Tags
        
        /// <summary>
        /// Holds every element and attribute name used by both the save and load paths. Changing a
        /// value here changes what both sides write and expect, so older files using the old name
        /// would no longer be read.
        /// </summary>
        public static class XmlTags
        {
            // xml version
            // 0.0: Internal version
            // 0.01: Added size attribute
            // 0.1: Added comment element
            // 0.15: Added graph, node background color attr
            // 0.16: Added IsClosed attr for node element.  Collapse/expand group comment
            // 0.17: Added graph version for graph attrib
            // 0.18: Added incrementing id attr for node element.  link to id attr for connection element.  Visible IDs for group comment
            // 0.19: Removed some of the redundancy with metainfo/graph attribute structure for graph header information
            // 0.20: Added auto fit to content for group comment
            // 0.21: Added system units for inputs
            // 0.22: Added unique GUID attr for node element. 
            // 0.3: Added identifier and displayName
            // 0.4: Removed version and operator version.  Added source slot index to connection
            public static readonly float XmlVersion = 0.5f;

            /// <summary>
            /// The root element must have this name to pass IsValidXElement.
            /// </summary>
            public static readonly string GraphXmlTag = "graph";
            public static readonly string ContentIdXmlTag = "uuid";
            /// <summary>
            /// This root attribute holds the file's structure version. The graph's own version is
            /// held separately, in the number attribute of graph_version.
            /// </summary>
            public static readonly string XmlStructureXmlTag = "version";
            public static readonly string NodeXmlTag = "node";

            #region Actual stuff
            /// <summary>
            /// The meta_info element holds the graph metadata. The tags from here to
            /// DeprecatedMessage name its child elements.
            /// </summary>
            public static readonly string MetaInfoXmlTag = "meta_info";
            public static readonly string IdentifierXmlTag = "identifier";
            public static readonly string DisplayNameXmlTag = "displayName";
            public static readonly string AuthorXmlTag = "author";
            public static readonly string CompanyXmlTag = "company";
            public static readonly string CopyrightXmlTag = "copyright";
            public static readonly string UrlXmlTag = "url";
            public static readonly string CategoryXmlTag = "category";
            public static readonly string DescriptionXmlTag = "description";
            public static readonly string CustomUiXmlTag = "customui";
            public static readonly string SimulationXmlTag = "simulation";
            public static readonly string GraphEditorButtonXmlTag = "graph_editor_UI";

            public static readonly string DeprecatedStatus = "deprecated";
            public static readonly string DeprecatedMessage = "deprecatedMessage";
            /// <summary>
            /// Despite its name, graph_version holds both the guid attribute and the number
            /// attribute.
            /// </summary>
            public static readonly string GraphAttributesXmlTag = "graph_version";
            public static readonly string UniqueGraphVersionGuidXmlTag = "guid";
            public static readonly string GraphVersionXmlTag = "number";
            /// <summary>
            /// "nodes" names both the top-level node list and the element inside a group node that
            /// lists contained ids.
            /// </summary>
            public static readonly string NodesXmlTag = "nodes";
            public static readonly string OperatorXmlTag = "operator";
            public static readonly string NodeIdXmlTag = "id";
            public static readonly string PositionXmlTag = "position";
            public static readonly string SizeXmlTag = "size";
            public static readonly string IsClosedXmlTag = "isClosed";
            /// <summary>
            /// Used only for constant nodes, while input nodes use default_value for their value.
            /// </summary>
            public static readonly string ConstantValueXmlTag = "value";
            public static readonly string NameXmlTag = "name"; // Input node name on the inspector. This can be anything normal display name can be
            public static readonly string MinValueXmlTag = "min_value";
            public static readonly string MaxValueXmlTag = "max_value";
            public static readonly string DefaultValueXmlTag = "default_value";
            public static readonly string SystemUnitsXmlTag = "system_units_value";
            /// <summary>
            /// A group node's title is stored in this attribute, and its presence is what marks the
            /// element as a group node.
            /// </summary>
            public static readonly string GroupNodeXmlTag = "groupnode";
            public static readonly string CommentXmlTag = "comment";
            public static readonly string BackgroundColorXmlTag = "bg_color";
            public static readonly string AutoFitToContentXmlTag = "autoFitToContent";
            #endregion Actual stuff
            public static readonly string ConnectionsXmlTag = "connections";
            public static readonly string ConnectionXmlTag = "connection";
            /// <summary>
            /// These four attributes are all required on each connection element. The source port
            /// holds a number derived from the source slot, while the destination port holds a raw
            /// slot index.
            /// </summary>
            public static readonly string SourceNodeXmlTag = "sourcenode";
            public static readonly string SourcePortXmlTag = "sourceport";
            public static readonly string DestNodeXmlTag = "destnode";
            public static readonly string DestPortXmlTag = "destport";
        }



        #endregion
        #endregion
    }
}
