/*
 * A graph node for an output op that carries an output name plus metadata, and copies all of it
 * when it is cloned.
 */
using System;

namespace ViperEngine
{
    public class ViperOutputNode : ViperNode
    {
        public string OutputName { get; set; }
        public string ContentId { get; set; }
        public string Version { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Each new node gets a fresh GUID string as its ContentId, with version "1.0" and category
        /// "User defined"; Description stays null.
        /// </summary>
        public ViperOutputNode(ViperOutputBaseOp op, string name) : base(op)
        {
            Version = "1.0";
            ContentId = Guid.NewGuid().ToString();
            OutputName = name;
            Category = "User defined";
        }

        public override string ToString()
        {
            return base.ToString() + "(" + OutputName + ")";
        }

        /// <summary>
        /// The clone keeps the same ContentId as the source instead of getting a new GUID.
        /// </summary>
        public override ViperNode Clone()
        {
            var cln = base.Clone() as ViperOutputNode;
            cln.OutputName = OutputName;
            cln.ContentId = ContentId;
            cln.Version = Version;
            cln.Category = Category;
            cln.Description = Description;
            return cln;
        }
    }
}
