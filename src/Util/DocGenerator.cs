/*
 * Builds one HTML reference page for every op registered in the global context. The constructor
 * indexes those ops into four lookups keyed by category, port type, compound and used op.
 * GenerateDocs then writes a fixed header with a table of contents, one section per op, and
 * category and type lists, all into one shared StringBuilder. OpenTag pushes each element name
 * onto a stack and CloseTag pops it, so each OpenTag needs a matching CloseTag before ToString,
 * which throws while any tag is still open. Most methods return the same instance so calls can be
 * chained.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ViperEngine.Resources;

namespace ViperEngine.Util
{
    public class DocGenerator
    {
        /// <summary>
        /// GenerateDocs has to run before ToString, because ToString only returns what has been
        /// appended to the buffer and throws if any tag is still open.
        /// </summary>
        public static void OpDocsToFile(string file)
        {
            var d = new DocGenerator();
            d.GenerateDocs();
            var s = d.ToString();
            System.IO.File.WriteAllText(file, s);
        }
        /// <summary>
        /// Each lookup maps a key to a set of op identifiers, so an op reached twice under the same
        /// key is listed once, for example an op with two inputs of the same type.
        /// </summary>
        Dictionary<string, HashSet<string>> categoryToOperatorLookup = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// Reverse of compoundToOperatorLookup: maps an op identifier to the identifiers of the
        /// compounds whose graph uses that op.
        /// </summary>
        Dictionary<string, HashSet<string>> operatorToCompoundLookup = new Dictionary<string, HashSet<string>>();
        Dictionary<string, HashSet<string>> typeToOperatorLookup = new Dictionary<string, HashSet<string>>();
        Dictionary<string, HashSet<string>> compoundToOperatorLookup = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// sb receives all output; tags holds the names of the currently open elements, with the
        /// most recently opened one on top.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        Stack<string> tags = new Stack<string>();

        /// <summary>
        /// Makes a single pass over every op in the global context and fills all four lookups, so
        /// the lookups show the ops as registered at construction time.
        /// </summary>
        public DocGenerator()
        {
            foreach (ViperOp op in ViperContext.GlobalContext.GetAllOps().Values)
            {
                if (!categoryToOperatorLookup.ContainsKey(op.Category))
                {
                    categoryToOperatorLookup.Add(op.Category, new HashSet<string>());
                }
                categoryToOperatorLookup[op.Category].Add(op.Identifier);

                // An op is filed under the type string of each input port and of its output port,
                // so an op with two inputs of one type and an output of another type ends up under
                // exactly two type keys.
                foreach (ViperPort p in op.InputPorts)
                {
                    var ts = Util.TypeString(p.Type);
                    if (!typeToOperatorLookup.ContainsKey(ts))
                    {
                        typeToOperatorLookup.Add(ts, new HashSet<string>());
                    }
                    typeToOperatorLookup[ts].Add(op.Identifier);
                }

                {

                    var ts = Util.TypeString(op.OutputValuePort.Type);
                    if (!typeToOperatorLookup.ContainsKey(ts))
                    {
                        typeToOperatorLookup.Add(ts, new HashSet<string>());
                    }
                    typeToOperatorLookup[ts].Add(op.Identifier);
                }

                // A compound gets a key here even when its graph uses no ops, so
                // IsDocumentedCompound is true for every compound seen in this loop.
                if (op is ViperCompound)
                {
                    var c = op as ViperCompound;
                    if (!compoundToOperatorLookup.ContainsKey(c.Identifier))
                    {
                        compoundToOperatorLookup.Add(c.Identifier, new HashSet<string>());
                    }
                    var h = compoundToOperatorLookup[c.Identifier];

                    foreach (var o in c.Graph.UsedOps)
                    {
                        h.Add(o.Identifier);

                        if (!operatorToCompoundLookup.ContainsKey(o.Identifier))
                        {
                            operatorToCompoundLookup.Add(o.Identifier, new HashSet<string>());
                        }
                        operatorToCompoundLookup[o.Identifier].Add(c.Identifier);
                    }
                }
            }
        }

        /// <summary>
        /// An open tag at this point means some OpenTag had no matching CloseTag; the message names
        /// the innermost such tag.
        /// </summary>
        public override string ToString()
        {
            if (tags.Count > 0)
            {
                throw new Exception(string.Format(Resource.AnUnclosedTagExists, tags.Peek()));
            }
            return sb.ToString();
        }


        #region helpers
        public DocGenerator Append(string s)
        {
            sb.Append(s);
            return this;
        }
        public DocGenerator AppendLine(string s)
        {
            sb.AppendLine(s);
            return this;
        }

        public DocGenerator AppendLine()
        {
            sb.AppendLine();
            return this;
        }

        #endregion

        #region HTML element generation

        /// <summary>
        /// Names and values are paired by index, so the arrays must be the same length; for
        /// example, tag "p" with ["class"] and ["x"] writes &lt;p class='x'&gt;.
        /// </summary>
        public DocGenerator OpenTag(string tag, string[] attrNames, string[] attrVals)
        {
            if (attrNames.Length != attrVals.Length)
            {
                throw new Exception(Resource.NumberOfAttributeNamesAndAttributesValuesMustBeTheSame);
            }
            tags.Push(tag);
            Append("<").Append(tag);
            for(int i = 0; i < attrNames.Length; i++)
            {
                Append(" ").Append(attrNames[i]).Append("='").Append(attrVals[i]).Append("'");
            }
            return Append(">");
        }

        public DocGenerator OpenTag(string tag, string cls)
        {
            return OpenTag(tag, new string[] { "class" }, new string[] { cls });
        }

        public DocGenerator OpenTag(string tag)
        {
            return OpenTag(tag, new string[0], new string[0] );
        }

        /// <summary>
        /// Closes the most recently opened element, so closing order always mirrors opening order;
        /// it throws when no tag is open.
        /// </summary>
        public DocGenerator CloseTag()
        {
            if(tags.Count == 0)
            {
                throw new Exception(Resource.NoOpenTagOnTheStack);
            }
            return Append("</").Append(tags.Pop()).Append(">");
        }

        public DocGenerator HyperLink(string url, string text)
        {
            return Append("<a href='").Append(url).Append("'>").Append(text).Append("</a>");
        }

        /// <summary>
        /// The delegate writes the link text into this same buffer and must return a generator,
        /// normally this one, onto which the closing &lt;/a&gt; is appended.
        /// </summary>
        public DocGenerator HyperLink(string url, Func<DocGenerator> f)
        {
            Append("<a href='").Append(url).Append("'>");
            return f().Append("</a>");
        }

        public DocGenerator CategoryLink(string name)
        {
            return HyperLink(CategoryUrl(name), name);
        }

        public DocGenerator TypeLink(string name)
        {
            return HyperLink(TypeUrl(name), name);
        }

        public DocGenerator TypeLink(Type type)
        {
            return HyperLink(TypeUrl(type), Util.TypeString( type ) );
        }

        public DocGenerator CompoundLink(string name)
        {
            return HyperLink(CompoundUrl(name), name);
        }

        public DocGenerator OpLink(string name)
        {
            return HyperLink(OpUrl(name), name);
        }

        /// <summary>
        /// Writes an empty anchor whose id is the target of a fragment built by the Url methods, so
        /// Target("doc_op_" + id) is what OpUrl(id) points to.
        /// </summary>
        public DocGenerator Target(string label)
        {
            sb.Append("<a id='").Append(label).Append("'></a>");
            return this;
        }

        public DocGenerator Heading(int level, string text)
        {
            return OpenTag("h" + level).Append(text).CloseTag();
        }

        public DocGenerator TableData(string text)
        {
            return OpenTag("td").Append(text).CloseTag();
        }
        #endregion HTML

        #region compile methods

        /// <summary>
        /// Links are in-page fragments, so OpUrl("add") yields "#doc_op_add".
        /// </summary>
        public string OpUrl( string opName )
        {
            return "#doc_op_" + opName;
        }

        public string TypeUrl(string name)
        {
            return "#doc_type_" + name;
        }

        public string TypeUrl( Type t )
        {
            return TypeUrl(Util.TypeString(t));
        }

        public string CompoundUrl( string name )
        {
            return "#doc_compound_" + name;
        }

        public string CategoryUrl( string name )
        {
            return "#doc_category_" + name;
        }
        #endregion compile methods

        /// <summary>
        /// Writes a two-column table with one row per input port, holding its name and a link to
        /// its type, then a last row labelled "value" for the output port; the final CloseTag
        /// closes the table.
        /// </summary>
        public DocGenerator PortDocs( ViperOp op )
        {
            OpenTag("table", "doc_ports");
            foreach(ViperPort p in op.InputPorts)
            {
                OpenTag("tr");
                TableData(p.Name);
                OpenTag("td")
                    .TypeLink( p.Type)
                    .CloseTag();
                CloseTag();
            }

            OpenTag("tr");
            TableData("value");
            OpenTag("td")
                    .TypeLink(op.OutputValuePort.Type)
                    .CloseTag();
            CloseTag();

            return CloseTag();
        }

        /// <summary>
        /// For an op "lerp" with inputs a, b and t this writes "lerp(a, b, t)".
        /// </summary>
        public DocGenerator SimpleSignature(ViperOp op)
        {
            return Append(op.Identifier)
                .Append("(")
                .Append(string.Join(", ", op.InputPorts.Select(i => i.Name)))
                .Append(")");
        }

        /// <summary>
        /// Lists only the port types in display form and gives no names, for example "(A, B) -&gt;
        /// C".
        /// </summary>
        public DocGenerator LongSignature(ViperOp op)
        {
            return Append("(")
                .Append(string.Join(", ", op.InputPorts.Select(i => Util.TypeStringDisplay(i.Type))))
                .Append(")")
                .Append(" -> ")
                .Append(Util.TypeStringDisplay(op.OutputValuePort.Type));
        }


        /// <summary>
        /// Writes nothing for ops that no compound uses. The first flag keeps a comma from coming
        /// before the first link, and the links follow HashSet order, not sorted order. OpLink
        /// points each link at the compound's own operator section.
        /// </summary>
        public DocGenerator CompoundLinks(ViperOp op)
        {
            if (!operatorToCompoundLookup.ContainsKey(op.Identifier))
            {
                return this;
            }
            OpenTag("p", "doc_op_compounds");
            bool first = true;
            foreach (var c in operatorToCompoundLookup[op.Identifier])
            {
                if (!first)
                {
                    sb.Append(", ");
                }
                else
                {
                    first = false;
                }
                OpLink( c );
            }
            return CloseTag();
        }

        public bool IsDocumentedCompound(ViperOp op)
        {
            return op is ViperCompound && compoundToOperatorLookup.ContainsKey(op.Identifier);
        }


        public DocGenerator BackToTOC()
        {
            return OpenTag("p", "toc_link")
            .HyperLink("#toc", "table of contents")
            .CloseTag()
            .AppendLine();
        }

        /// <summary>
        /// Writes, in order: a rule, the anchor, a heading with the simple signature, the port
        /// table, the description with newlines turned into &lt;br&gt;, the long signature, the
        /// category link, the compound links and a link back to the contents.
        /// </summary>
        public DocGenerator GenerateOperatorDoc(ViperOp op)
        {
            AppendLine("<hr></hr>");
            Target("doc_op_" + op.Identifier);
            OpenTag("h3");
                SimpleSignature(op);
            CloseTag().AppendLine();

            PortDocs(op)
            .OpenTag("p", "doc_op_description")
                .Append(op.Description.Replace("\n", "<br>"))
            .CloseTag().AppendLine();

            OpenTag("p", "doc_op_signature");
                LongSignature(op);
            CloseTag().AppendLine();

            OpenTag("p", "doc_op_category")
                .CategoryLink(op.Category)
            .CloseTag();
            CompoundLinks(op);

            return BackToTOC();
        }

        /// <summary>
        /// Ops are sorted by identifier, and each one's section is wrapped in its own div with
        /// class doc_op.
        /// </summary>
        public DocGenerator GenerateOperatorDocs()
        {
            Target("doc_operator");
            Heading(2, "Operators");
            foreach (ViperOp op in ViperContext.GlobalContext.GetAllOps().Values.OrderBy((op) => op.Identifier))
            {
                OpenTag("div", "doc_op");
                GenerateOperatorDoc(op);
                CloseTag();
                AppendLine();
            }
            return this;
        }

        /// <summary>
        /// Names with no registered op are skipped without output, so a name in a lookup that has
        /// no matching op produces no list item.
        /// </summary>
        public DocGenerator GenerateOpInList( string opName, string cls )
        {
            if (!ViperContext.GlobalContext.HasOp(opName))
            {
                return this;
            }
            OpenTag("li", cls);

            var op = ViperContext.GlobalContext.GetOp(opName);
            var label = OpUrl(opName);
            HyperLink(label, () => SimpleSignature( op ) );

            return CloseTag();
        }

        public DocGenerator GenerateSortedOpInList(IEnumerable<string> ops, string cls)
        {
            OpenTag("ol", cls);
            foreach (var op in ops.OrderBy( x => x ) )
            {
                GenerateOpInList(op, cls);
            }
            return CloseTag();
        }

        /// <summary>
        /// cls serves as the section anchor id, as the prefix of each per-key anchor and as the CSS
        /// class; with cls "doc_category" and key "Math" the anchor is "doc_category_Math", which
        /// matches CategoryUrl("Math") = "#doc_category_Math".
        /// </summary>
        public DocGenerator GenerateOpListDocs(string title, string cls, Dictionary<string, HashSet<string>> sets )
        {
            Target(cls);
            Heading(2, title);
            foreach (var k in sets.Keys.OrderBy(  k => k ))
            {

                Target(cls + "_" + k);
                Heading(3, k);

                GenerateSortedOpInList(sets[k], cls);
                BackToTOC();
            }

            return this;
        }

        public DocGenerator GenerateCategoryDocs()
        {
            return GenerateOpListDocs("Categories", "doc_category", categoryToOperatorLookup);
        }

        public DocGenerator GenerateTypeDocs()
        {
            return GenerateOpListDocs("Types", "doc_type", typeToOperatorLookup);
        }

        public DocGenerator GenerateCompoundDocs()
        {
            return GenerateOpListDocs("Compounds", "doc_compound", compoundToOperatorLookup);
        }

        /// <summary>
        /// The header's table of contents links to #doc_operator, #doc_category and #doc_type,
        /// which the three section calls below create through Target. The html and body elements
        /// are opened and closed as raw text, not through OpenTag, so they never go on the tag
        /// stack.
        /// </summary>
        public DocGenerator GenerateDocs()
        {
            AppendLine(@"<html>
<head>
<title>Reference</title>
<link rel='stylesheet' type='text/css' href='operators.css' />
<script>
function scrollToOperator( op ) {
	 location.hash = ""#doc_op_"" + op;
}
</script>
</head>
<body>
<h1>Reference</h1>

<a id='toc'/><h2>Table of Contents</h2>
<ul class='toc'>
<li class='toc'><a href='#doc_operator'>Operators</a></li>
<li class='toc'><a href='#doc_category'>Categories</a></li>
<li class='toc'><a href='#doc_type'>Types</a></li>
</ul>");
            GenerateOperatorDocs();
            GenerateCategoryDocs();
            GenerateTypeDocs();
            AppendLine(@"</body>");
            AppendLine(@"</html>");
            return this;
        }
    }
}
