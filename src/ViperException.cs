/*
 * Exception tied to the graph node that raised it; its message chains a formatted lead, an
 * optional extra message and the message of every inner exception.
 */
using System;
using System.Text;

namespace ViperEngine
{
    /// <summary>
    /// Override message construction to concatenate them with a white space in between.
    /// </summary>
    public class ViperException : Exception
    {
        /// <summary>
        /// The node which raised this exception.
        /// </summary>
        public readonly ViperNode Node;

        /// <summary>
        /// For example, baseMessage "Failed at {0}", node A.B, message "bad input", and inner "X"
        /// wrapping "Y" give "Failed at A.B. bad input. X. Y. "; a null node formats as the Unknown
        /// resource.
        /// </summary>
        static string BuildExceptionMessage(string baseMessage, ViperNode node, Exception e, string message = "")
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat(baseMessage, node == null ? Resources.Resource.Unknown : node.FullName);
            sb.Append(". ");
            if (!string.IsNullOrWhiteSpace(message))
            {
                sb.Append(message).Append(". ");
            }
            while (e != null)
            {
                sb.Append(e.Message).Append(". ");
                e = e.InnerException;
            }
            return sb.ToString();
        }

        protected ViperException(ViperNode node, string baseMessage, string message, Exception inner = null)
            : base(BuildExceptionMessage(baseMessage, node, inner, message), inner)
        {
            this.Node = node;
        }
    }
}
