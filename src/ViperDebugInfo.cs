/*
 * Turns a LINQ expression tree into a readable pseudo-source listing, and in the same pass
 * rebuilds the tree so that each statement inside a block is preceded by a DebugInfo expression
 * pointing at that statement's span in the listing. Every Visit override appends text through
 * Append/AppendLine, which track a running line and column, and returns either a rebuilt or the
 * original expression. AddDebugInfo drives the walk and then writes the listing to FileName, so
 * the DebugInfo spans refer to that file's text. Expressions found in exprToNodes get a trailing
 * comment naming their graph node.
 */
using System.Diagnostics.Contracts;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Collections.Generic;
using System;
using ViperEngine.Util;

namespace ViperEngine
{
    public class ViperDebugInfo : ExpressionVisitor
    {
        /// <summary>
        /// Holds the listing being built; lineNo and charNo are the zero-based position of the next
        /// character written, and indent is the prefix written after every line break.
        /// </summary>
        StringBuilder builder = new StringBuilder();
        int lineNo;
        int charNo;
        string indent;
        public readonly string FileName;
        /// <summary>
        /// Symbol document for FileName that every DebugInfo expression created in VisitBlock
        /// refers to.
        /// </summary>
        SymbolDocumentInfo symbols;
        /// <summary>
        /// Lookup from expressions to the graph nodes that produced them, used only to annotate
        /// line ends; expressions not in it get no annotation.
        /// </summary>
        Dictionary<Expression, ViperNode> exprToNodes;
        public ViperDebugInfo(string fileName, Dictionary<Expression, ViperNode> exprToNodes)
        {
            FileName = fileName;
            symbols = Expression.SymbolDocument(FileName);
            this.exprToNodes = exprToNodes;
        }

        /// <summary>
        /// The tree must be visited first because the listing is only built during the visit; a
        /// failed file write is swallowed, so the rewritten tree is returned even when no file was
        /// written.
        /// </summary>
        public Expression AddDebugInfo(Expression exp)
        {
            Expression result = Visit(exp);
            try
            {
                System.IO.File.WriteAllText(FileName, Text);
            }
            catch(Exception)
            {
                // ignore errors
            }
            return result;
        }

        public string Text
        {
            get
            {
                return builder.ToString();
            }
        }
        ViperDebugInfo Append(string s, params object[] args)
        {
            // charNo advances by the length of s as given, before any format arguments are
            // substituted. A null s, such as the name of an unnamed variable, adds nothing.
            charNo += s?.Length ?? 0;
            if (args.Length == 0)
            {
                builder.Append(s);
            }
            else
            {
                builder.AppendFormat(s, args);
            }
            return this;
        }
        /// <summary>
        /// Ends the current line and then writes the current indent, so afterwards charNo equals
        /// the indent length rather than zero.
        /// </summary>
        ViperDebugInfo AppendLine(string s = "", params object[] args)
        {
            Append(s, args);
            builder.AppendLine();
            lineNo++;
            charNo = 0;
            Append(indent);
            return this;
        }

        /// <summary>
        /// When the expression maps to a graph node the line ends with " // ", the node's FullName
        /// and its Uid; otherwise the line simply ends.
        /// </summary>
        ViperDebugInfo AppendNodeLocation(Expression expr)
        {
            if (exprToNodes.ContainsKey(expr))
            {
                ViperNode node = exprToNodes[expr];
                return Append(" // ")
                   .Append(node.FullName)
                   .Append(" ")
                   .AppendLine(node.Uid.ToString());
            }
            return AppendLine();
        }

        /// <summary>
        /// Restores the indent after each child visit, so an override that deepens the indent and
        /// then returns or throws early cannot leak the deeper prefix to its siblings.
        /// </summary>
        [ContractVerification(true)]
        public override Expression Visit(Expression node)
        {
            string saveIndent = indent;
            try
            {
                return base.Visit(node);
            }
            finally
            {
                indent = saveIndent;
            }
        }

        /// <summary>
        /// Gives the enum member name of the node type, for example "Add" for an addition, which
        /// VisitBinary uses as a function-style name.
        /// </summary>
        public static string ExprName(Expression expr)
        {
            return Enum.GetName(typeof(ExpressionType), expr.NodeType);
        }

        /// <summary>
        /// Maps a node type to a C#-like operator symbol, with "**" for power and "???" for any
        /// type not listed.
        /// </summary>
        public static string NodeTypeToOperator(ExpressionType nodeType)
        {
            switch (nodeType)
            {
                case ExpressionType.Add: return "+";
                case ExpressionType.AddChecked: return "+";
                case ExpressionType.Divide: return "/";
                case ExpressionType.Modulo: return "%";
                case ExpressionType.Multiply: return "*";
                case ExpressionType.MultiplyChecked: return "*";
                case ExpressionType.Power: return "**";
                case ExpressionType.AddAssign: return "+=";
                case ExpressionType.AddAssignChecked: return "+=";
                case ExpressionType.And: return "&";
                case ExpressionType.AndAlso: return "&&";
                case ExpressionType.AndAssign: return "&=";
                case ExpressionType.Assign: return "=";
                case ExpressionType.Coalesce: return "??";
                case ExpressionType.Decrement: return "--";
                case ExpressionType.DivideAssign: return "/=";
                case ExpressionType.Equal: return "==";
                case ExpressionType.ExclusiveOr: return "^";
                case ExpressionType.ExclusiveOrAssign: return "^=";
                case ExpressionType.GreaterThan: return ">";
                case ExpressionType.GreaterThanOrEqual: return ">=";
                case ExpressionType.Increment: return "++";
                case ExpressionType.LeftShift: return "<<";
                case ExpressionType.LeftShiftAssign: return "<<=";
                case ExpressionType.LessThan: return "<";
                case ExpressionType.LessThanOrEqual: return "<=";
                case ExpressionType.ModuloAssign: return "%=";
                case ExpressionType.MultiplyAssign: return "*=";
                case ExpressionType.MultiplyAssignChecked: return "*=";
                case ExpressionType.Negate: return "-";
                case ExpressionType.NegateChecked: return "-";
                case ExpressionType.Not: return "!";
                case ExpressionType.NotEqual: return "!=";
                case ExpressionType.OnesComplement: return "~";
                case ExpressionType.Or: return "|";
                case ExpressionType.OrAssign: return "|=";
                case ExpressionType.OrElse: return "||";
                case ExpressionType.PostDecrementAssign: return "--";
                case ExpressionType.PostIncrementAssign: return "++";
                case ExpressionType.PowerAssign: return "**=";
                case ExpressionType.PreDecrementAssign: return "--";
                case ExpressionType.PreIncrementAssign: return "++";
                case ExpressionType.RightShift: return ">>";
                case ExpressionType.RightShiftAssign: return ">>=";
                case ExpressionType.SubtractAssign: return "-=";
                case ExpressionType.SubtractAssignChecked: return "-=";
                case ExpressionType.SubtractChecked: return "-";
                case ExpressionType.TypeAs: return "as";
                case ExpressionType.TypeIs: return "is";
                case ExpressionType.UnaryPlus: return "+";
                default: return "???";
            }
        }

        [ContractVerification(true)]
        protected override Expression VisitBinary(BinaryExpression node)
        {
            // Assignments first close the previous line with the assignment's node annotation and
            // then print as left = right; other binary expressions print in function form, such as
            // Add(a, b), with their children one indent deeper.
            if (node.NodeType == ExpressionType.Assign)
            {
                AppendNodeLocation(node);
                Expression left = Visit(node.Left);
                Append(" = ");
                Expression right = Visit(node.Right);
                return Expression.MakeBinary(node.NodeType, left, right);
            }
            else
            {
                string saveIndent = indent;
                indent += "  ";
                Append(ExprName(node)).Append("(");
                Expression left = Visit(node.Left);
                Append(", ");
                Expression right = Visit(node.Right);
                Append(")");
                indent = saveIndent;
                return Expression.MakeBinary(node.NodeType, left, right);
            }
        }
        [ContractVerification(true)]
        protected override Expression VisitBlock(BlockExpression node)
        {
            var saveIndent = indent;
            indent += "  ";
            AppendLine("{");
            List<Expression> blockExpressions = new List<Expression>();
            // Variables are declared one per line as type, name and semicolon, each annotated with
            // its graph node if it has one.
            foreach (var v in node.Variables)
            {
                Append(Util.Util.TypeStringDisplay(v.Type)).Append(" ").Append(v.Name).Append(";");
                AppendNodeLocation(v);
            }
            foreach (var n in node.Expressions)
            {
                int lineNo = this.lineNo;
                int charNo = this.charNo;
                Expression e = Visit(n);
                var dbgInfo = Expression.DebugInfo(symbols, lineNo + 1, charNo + 1, this.lineNo + 1, this.charNo + 1);
                // Each DebugInfo marker is placed immediately before its statement, so it marks
                // the span of the statement that follows it.
                blockExpressions.Add(dbgInfo);
                blockExpressions.Add(e);
                AppendLine(";");
            }
            indent = saveIndent;
            Append("}");
            // Rebuilt with the original variables, so references to them inside the visited
            // statements still bind to the same ParameterExpression objects.
            return Expression.Block(node.Variables, blockExpressions);
        }
        [ContractVerification(true)]
        protected override Expression VisitConditional(ConditionalExpression node)
        {
            // Prints as "if (test)", then the true branch, "else" and the false branch, with both
            // branches one indent deeper; the result type is taken from the original node so both
            // void and typed conditionals rebuild.
            Append("if (");
            Expression test = Visit(node.Test);
            string saveIndent = indent;
            indent += "  ";
            AppendLine(")");
            Expression iftrue = Visit(node.IfTrue);
            AppendLine("else");
            Expression iffalse = Visit(node.IfFalse);
            indent = saveIndent;
            return Expression.Condition(test, iftrue, iffalse, node.Type);
        }
        [ContractVerification(true)]
        protected override Expression VisitConstant(ConstantExpression node)
        {
            // Writes the value's ToString, or "null" for a null value; the constant is returned
            // unchanged.
            Append(node.Value == null ? "null" : node.Value.ToString());
            return node;
        }
        [ContractVerification(true)]
        protected override Expression VisitInvocation(InvocationExpression node)
        {
            // Only the invoked expression is written, followed by "()"; the original node is
            // returned, so the text is the only product of visiting the target.
            Visit(node.Expression);
            Append("()");
            return node;
        }
        [ContractVerification(true)]
        protected override Expression VisitLambda<T>(Expression<T> node)
        {
            // Parameters print as "type name" pairs joined by commas, and the lambda is rebuilt
            // around the visited body with the original parameters.
            string paramString = string.Join(", ", node.Parameters.Select(p => Util.Util.TypeStringDisplay(p.Type) + " " + p.Name));
            var saveIndent = indent;
            indent += "  ";
            Append("(").Append(paramString).AppendLine(") => ");
            Expression body = Visit(node.Body);
            indent = saveIndent;
            return Expression.Lambda<T>(body, node.Parameters);
        }
        [ContractVerification(true)]
        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            string saveIndent = indent;
            // Instance calls print as target.Method(args) and static calls as Method(args); the
            // rebuilt call uses the matching static or instance form of Expression.Call.
            Expression obj = node.Object != null ? Visit(node.Object) : null;
            if (obj != null)
                Append(".");

            Append(node.Method.Name);
            List<Expression> exprs = new List<Expression>();
            if (node.Arguments.Count > 0)
            {
                Append("(");
                bool first = true;
                foreach (var expr in node.Arguments)
                {
                    if (!first)
                    {
                        Append(", ");
                    }
                    else
                    {
                        first = false;
                    }
                    exprs.Add(Visit(expr));
                }
                Append(")");
            }
            else
            {
                Append("()");
            }
            indent = saveIndent;
            return obj == null ? Expression.Call(node.Method, exprs) : Expression.Call(obj, node.Method, exprs);
        }
        [ContractVerification(true)]
        protected override Expression VisitNew(NewExpression node)
        {
            // Writes "new", the type's ToString and the visited arguments; the original node is
            // returned, so only the text reflects the visit.
            Append("new ");
            Append(node.Type.ToString());
            Append("(");
            bool first = true;
            foreach (var expr in node.Arguments)
            {
                if (!first)
                {
                    Append(", ");
                }
                else
                {
                    first = false;
                }
                Visit(expr);
            }
            Append(")");
            return node;
        }
        [ContractVerification(true)]
        protected override Expression VisitNewArray(NewArrayExpression node)
        {
            // Array creation prints with the array type's full name and braces, for example "new
            // System.Int32[]{1, 2}"; the original node is returned.
            Append("new ");
            Append(node.Type.FullName);
            Append("{");
            bool first = true;
            foreach (var expr in node.Expressions)
            {
                if (!first)
                {
                    Append(", ");
                }
                else
                {
                    first = false;
                }
                Visit(expr);
            }
            Append("}");
            return node;
        }
        [ContractVerification(true)]
        protected override Expression VisitParameter(ParameterExpression node)
        {
            // Parameters print by name; an unnamed parameter adds nothing to the text.
            Append(node.Name);
            return node;
        }
        [ContractVerification(true)]
        protected override Expression VisitUnary(UnaryExpression node)
        {
            // Writes the result type as a cast, then the operand's own ToString instead of
            // visiting it, so a converted parameter x of type Double prints as "(Double)x" and
            // nothing inside the operand is rewritten.
            Append("(" + node.Type.Name + ")");
            Append(node.Operand.ToString());
            return node;
        }
    }
}
