/*
 * Represents an input node in the graph, holding its name, minimum, maximum and default value
 * strings, a units flag and an interface index. Its Op is exposed as ViperInputBaseOp, and that op
 * supplies both InputType and the pass-through node.
 */
using System;
using System.ComponentModel;

namespace ViperEngine
{
    public class ViperInputNode : ViperNode
    {
        public string InputName { get; set; }

        public string MinValue { get; set; }

        public string MaxValue { get; set; }

        public string DefaultValue { get; set; }

        public bool SystemUnits { get; set; }

        public int InterfaceIndex = -1; // index into the interface description. No interface description == -1

        #region Construct and Read/Write

        public ViperInputNode(ViperInputBaseOp op, string name) : base(op)
        {
            InputName = name;
            // All three value strings start empty rather than null.
            MaxValue = DefaultValue = MinValue = "";
            SystemUnits = false;
        }

        public Type InputType { get { return Op.InputType; } }

        public override string ToString()
        {
            return base.ToString() + "(" + InputName + ")";
        }

        public override ViperNode Clone()
        {
            // After the base clone, the input-specific fields are copied so that the copy keeps
            // the same name, limits, default and index.
            var newObj = base.Clone() as ViperInputNode;
            newObj.InputName = InputName;
            newObj.MinValue = MinValue;
            newObj.MaxValue = MaxValue;
            newObj.DefaultValue = DefaultValue;
            newObj.SystemUnits = SystemUnits;
            newObj.InterfaceIndex = InterfaceIndex;

            return newObj;
        }

        #endregion

        /// <summary>
        /// Hides the base Op, casting it to the ViperInputBaseOp type that the constructor
        /// receives.
        /// </summary>
        public new ViperInputBaseOp Op
        {
            get { return (ViperInputBaseOp)base.Op; }
        }

        /// <summary>
        /// The returned node comes from the op's PassThroughOp and carries none of this node's name
        /// or limits.
        /// </summary>
        public ViperNode ToPassThroughNode()
        {
            ViperNode node = Op.PassThroughOp.Instance();
            node.SetNotMapped();
            return node;
        }
    }
}
