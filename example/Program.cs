/*
 * Runs a graph file from the command line. It registers int, float, string and bool as parameter
 * types and loads every compound file in the graph's folder into the global context. It then loads
 * the graph, compiles it to a delegate and invokes it with a new InstanceState followed by the
 * remaining arguments. Any exception ends the run with its message on standard error and exit code
 * 1.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using ViperEngine;
using ViperEngine.Serialization;

namespace Example
{
    /// <summary>
    /// Does a host's part: registers the parameter types, loads the compounds beside the graph,
    /// then compiles the graph and runs it on the arguments. Usage: Example graph-file [argument ...]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                ViperOp.RegisterTypeAsParameter<int>();
                ViperOp.RegisterTypeAsParameter<float>();
                ViperOp.RegisterTypeAsParameter<string>();
                ViperOp.RegisterTypeAsParameter<bool>();

                // args[0] names the graph, and compounds are looked for in its own folder; with no
                // arguments this line throws and the catch reports it.
                var folder = Path.GetDirectoryName(Path.GetFullPath(args[0]));
                // Each compound is keyed by the identifier read from its XML; two files with one
                // identifier make ToDictionary throw.
                var compounds = Directory.GetFiles(folder, ViperFileExtensions.Instance.CompoundFilesFilter)
                    .Select(file => new GraphXML(file))
                    .ToDictionary(xml => GomSerialization.GetIdentifierFromXml(xml.xElement));
                var messages = new StringBuilder();
                ViperCompound.LoadAndRegisterCompounds(compounds, ViperContext.GlobalContext, messages);
                Console.Write(messages);

                var gom = new GraphObjectModel();
                GomSerialization.LoadGraphObjectModelFromXElement(gom, new GraphXML(args[0]), ViperContext.GlobalContext);
                // Load errors are collected on the model, not thrown, so they are joined into one
                // exception before compiling.
                if (gom.GetErrorCount() > 0)
                    throw new Exception(string.Join("\n", gom.GetErrorList()));
                var function = ViperCompiler.CompileToDelegate(gom.GomToViperGraph(ViperContext.GlobalContext));

                // The delegate's first parameter is the InstanceState; each further argument is
                // parsed as a constant and its value passed in order.
                var arguments = new object[] { new InstanceState() }
                    .Concat(args.Skip(1).Select(arg => ((ViperConstantOp)ViperConstant.Parse(arg).Op).Value));
                var result = function.DynamicInvoke(arguments.ToArray());
                // A string is IEnumerable of char, so it is excluded and printed whole rather than
                // one character per line.
                foreach (var item in result is IEnumerable items && !(result is string) ? items.Cast<object>() : new[] { result })
                    Console.WriteLine(item);
                return 0;
            }
            catch (Exception e)
            {
                // DynamicInvoke wraps a graph's exception in TargetInvocationException, so the
                // inner message is shown when there is one.
                Console.Error.WriteLine((e.InnerException ?? e).Message);
                return 1;
            }
        }
    }
}
