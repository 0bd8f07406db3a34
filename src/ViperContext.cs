namespace ViperEngine
{
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml.Linq;

    /// <summary>
    /// The Viper context class to hold the operator context and compund + operator context.
    /// </summary>
    public static class ViperContext
    {
        /// <summary>
        /// Gets or sets the operator context, containing only operator instances.
        /// </summary>
        /// <remarks>
        /// The operator context will be constantly mutated while you work with Viper Compounds.
        /// For this just setting it to a new instance will not suffice. Operators will be added when you load compounds.
        /// You may remove operators from the context but be wary of side effects.
        /// </remarks>
        public static OperatorContext OpContext;

        /// <summary>
        /// Gets or sets the global context, containing both operators and compunds.
        /// </summary>
        /// <remarks>
        /// This may get mutated during usage. By default all operators are registered in viper context.
        /// This object only holds references to Compounds and the operator context, so it's often just easier
        /// to initialize a new global context after mutating the operator context.
        /// </remarks>
        public static CmpndAndOpContext GlobalContext;

        /// <summary>
        /// Initializes static members of the <see cref="ViperContext"/> class.
        /// </summary>
        static ViperContext() // in CS, avoids beforefieldinit
        {
            // OpContext must exist before GlobalContext, which is built around it; primitive
            // registration runs last, once both are set.
            OpContext = new OperatorContext();
            GlobalContext = new CmpndAndOpContext(OpContext);
            ViperOp.RegisterPrimitiveOperators(); // yes, global init here for all primitive operations
        }

        /// <summary>
        /// Load all XML info about custom and built in operators.
        /// </summary>
        /// <param name="metaInfoXmlFile">The file to load the XML from.</param>
        /// <param name="context">The context to modify. Must contain all operators known in the meta file.</param>
        /// <param name="message">A message passed by reference to display information in case loading fails.</param>
        public static void LoadOperatorMetaInfo(string metaInfoXmlFile, IOperatorContext context, StringBuilder message)
        {
            // A missing file returns silently and leaves the message unchanged.
            if (!File.Exists(metaInfoXmlFile))
            {
                return;
            }

            // Malformed XML throws here, outside the per-operator try, so the exception reaches
            // the caller.
            XElement doc = XElement.Load(metaInfoXmlFile);

            if (!IsValidXElement(doc))
            {
                message.Append("Not a valid XML file.\n");
                return;
            }

            foreach (XElement op in doc.Elements("operator").ToList())
            {
                try
                {
                    var idf = op.Element("identifier");
                    if (idf == null || idf.Value == "")
                    {
                        message.Append("Skipping element:" + op + "\n");
                        continue;
                    }

                    var identifier = idf.Value;

                    // Unknown identifiers are reported and skipped, so one stale entry does not
                    // block the others.
                    if (!context.HasOp(identifier))
                    {
                        message.Append("Operator in XML not present in operator context:" + identifier + "\n");
                        continue;
                    }

                    ViperOp op_ref = context.GetOp(identifier);
                    var displayName = op.Element("displayName");
                    var category = op.Element("category");
                    var description = op.Element("description");
                    var deprecated = op.Element("deprecated");
                    var deprMsg = op.Element("deprecatedMessage");

                    // Only elements that are present overwrite; absent ones leave the current
                    // values in place.
                    if (displayName != null)
                        op_ref.DisplayName = displayName.Value;
                    if (category != null)
                        op_ref.Category = category.Value;
                    if (description != null)
                        op_ref.Description = description.Value;
                    if (deprecated != null)
                        op_ref.Deprecated = bool.Parse(deprecated.Value);
                    if (deprMsg != null)
                        op_ref.DeprecationMessage = deprMsg.Value;

                    for (int i = 0; i < op_ref.InputPorts.Length; i++)
                    {
                        // arg0 names the first input port; argN elements beyond the port count are
                        // ignored, and missing ones keep the current name.
                        var arg = op.Element($"arg{i}"); // get the arg names by order
                        if (arg != null)
                        {
                            op_ref.InputPorts[i].Name = arg.Value;
                        }
                    }
                }
                catch (System.Exception e)
                {
                    // Operators handled before the failure keep their new values; the rest are not
                    // visited.
                    message.Append("Could not load operator meta info from XML file: " + e.Message);
                    return;
                }
            }
        }

        private static bool IsValidXElement(XElement x)
        {
            // The root must be named "operators" and hold at least one "operator" child; an empty
            // list is reported as invalid.
            return x != null && x.Name == "operators" && x.Elements("operator").Any();
        }
    }
}
