using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Reflection;

namespace ViperEngine
{
    /// <summary>
    /// A pair consisting of a normal node and the port of that node
    /// </summary>
    public class ViperConnectionPoint
    {
        public readonly ViperNode Node;
        public readonly ViperPort Port;

        public override bool Equals(object obj)
        {
            return Equals(obj as ViperConnectionPoint);
        }

        public override int GetHashCode()
        {
            // Combines the same two fields that Equals compares.
            return Node.GetHashCode() ^ Port.GetHashCode();
        }

        /// <summary>
        /// Two connection points are equal if they point to te same nodes and as they are using the same port.
        /// Compound symbols do not enter into this, you know, because it wouldn't make sense.
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public bool Equals(ViperConnectionPoint point)
        {
            if (point == null)
                return false;
            return (Node == point.Node && Port == point.Port);
        }

        /// <summary>
        /// Expectations:
        ///     Initialize a connection point, to an Op, a port of the Op.
        /// </summary>
        public ViperConnectionPoint(ViperNode node, ViperPort port)
        {
            if (node == null)
            {
                // The parameter name is read by reflection, so it stays correct if the parameter
                // is renamed.
                throw new ArgumentNullException(MethodBase.GetCurrentMethod().GetParameters()[0].Name);
            }
            if (port == null)
            {
                throw new ArgumentNullException(MethodBase.GetCurrentMethod().GetParameters()[1].Name);
            }
            Node = node;
            Port = port;
        }

        /// <summary>
        /// Re-targets the point at the mapped node and keeps the same port. Throws
        /// KeyNotFoundException if point.Node is not in lookup.
        /// </summary>
        [ContractVerification(true)]
        public ViperConnectionPoint(ViperConnectionPoint point, Dictionary<ViperNode, ViperNode> lookup)
            : this(lookup[point.Node], point.Port)
        {
        }

        [ContractVerification(true)]
        public ViperConnectionPoint(ViperConnectionPoint point)
            : this(point.Node, point.Port)
        {
        }

        // Connects to the n-th input port of the node's Op.
        [ContractVerification(true)]
        public ViperConnectionPoint(ViperNode node, int n)
            : this(node, node.Op.InputPorts[n])
        {
        }

        public override string ToString()
        {
            // Writes the port index, not the port name.
            return $"{Node.FullName}::{Port.Index}";
        }

        public bool IsUnconnected
        {
            // A point counts as unconnected when the node's input slot at this port's index is
            // null. This assumes the port indexes into Node.Inputs.
            get { return Node.Inputs[Port.Index] == null; }
        }
    }
}
