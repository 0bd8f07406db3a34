using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Sequences;
using Microsoft.Xna.Framework;
using NUnit.Framework;
using ViperEngine.Serialization;
using Label = System.Reflection.Emit.Label;

namespace ViperEngine.Util
{
	/// <summary>
	/// Static state (TestedOperators, NextId, CmpdCnt) is shared by every test in the process.
	/// </summary>
	public class ViperTestFramework
	{
		public class Function
		{
			public ViperNode Node;
		}

		public static HashSet<string> TestedOperators = new HashSet<string>();

		/// <summary>
		/// This is detected by name prefix among the assemblies loaded when this class is first
		/// initialized.
		/// </summary>
		public static readonly bool IsRunningFromNUnit = AppDomain.CurrentDomain.GetAssemblies().Any((a) => a.FullName.ToLowerInvariant().StartsWith("nunit.framework"));

		/// <summary>
		/// This is appended to generated compound names so that repeated TestNode calls on the same
		/// op get distinct identifiers.
		/// </summary>
		public static int CmpdCnt = 0;

		/// <summary>
		/// Recursively add a compound's op identifier and any sub-ops to TestedOperators.
		/// </summary>
		/// <param name="cmpd"></param>
		public static void RecordTestedOperators(ViperCompound cmpd)
		{
			TestedOperators.Add(cmpd.Identifier);
			RecordTestedOperators(cmpd.ValueNode);
		}

		/// <summary>
		/// Adds op identifiers of a node's operators and children to TestedOperators
		/// </summary>
		/// <param name="node"></param>
		public static void RecordTestedOperators(ViperNode node)
		{
			foreach (ViperNode subNode in node.NodeTree)
			{
				if (subNode.Op is ViperCompound)
				{
					RecordTestedOperators(subNode.Op as ViperCompound);
				}
				else
				{
					TestedOperators.Add(subNode.Op.Identifier);
				}
			}
		}

		/// <summary>
		/// Log to a text writer a list of which operators have been tested already and which have not
		/// </summary>
		/// <param name="tw"></param>
		public static void LogTestedOperators(TextWriter tw)
		{
			IOrderedEnumerable<ViperOp> opList = ViperContext.GlobalContext.GetAllOps().Values.OrderBy(x => x.Identifier);
			// The first figure counts every recorded identifier, not only those present in opList.
			tw.WriteLine("Total tested operators = {0} / {1}", TestedOperators.Count(), opList.Count());
			foreach (ViperOp vOp in opList)
			{
				tw.WriteLine("{1} = {0}", vOp.Identifier, TestedOperators.Contains(vOp.Identifier) ? "tested" : "------");
			}
		}

		/// <summary>
		/// Gets the directory of the ViperTest.dll
		/// Note: This directory is different from Directory.GetCurrentDirectory()
		/// </summary>
		public static string AssemblyDirectory
		{
			get
			{
				// CodeBase is a URI, so its path stays escaped until it is unescaped (for example,
				// a space as %20).
				UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
				string path = Uri.UnescapeDataString(uri.Path);
				return Path.GetDirectoryName(path);
			}
		}

		/// <summary>
		/// Says an exception is expected.
		/// This method is a no-op if a call to 'a' throws an exception, otherwise asserts false.
		/// </summary>
		/// <param name="a">The code that should throw an exception</param>
		public static void ExpectThrow(Action a)
		{
			// Any exception type counts as success. Assert.Fail sits outside the try so its own
			// exception is not swallowed.
			try
			{
				a();
			}
			catch (Exception e)
			{
				Console.WriteLine("Expected exception: " + e.Message);
				return;
			}

			Assert.Fail("Expected an exception");
		}

		public static int NextId = 0;

		/// <summary>
		/// Creates a node from an op identifier
		/// </summary>
		public static ViperNode Node(string identifier, params object[] args)
		{
			ViperNode node = ViperContext.GlobalContext.GetOp(identifier).Instance();
			// Ids come from one process-wide counter, so nodes built here never share an id.
			node.Id = NextId++;

			// Argument i connects to input i. A null leaves that input unconnected but still uses
			// up its index.
			for (int i = 0; i < args.Length; ++i)
			{
				dynamic arg = args[i];
				if (arg == null)
				{
					continue;
				}
				else if (arg is ViperOp)
				{
					throw new Exception("Trying to pass in an operator instead of a node or constant.");
				}
				else if (arg is ViperNode)
				{
					node.ConnectValue(arg, i);
				}
				else if (arg is Function)
				{
					node.ConnectFunction((arg as Function).Node, i);
				}
				else
				{
					// Any other value becomes a constant node with its own id.
					dynamic constant = ViperConstant.CreateConstant(arg).Instance();
					constant.Id = NextId++;
					node.ConnectValue(constant, i);
				}
			}
			return node;
		}
		
		/// <summary>
		/// Fxn(identifier, args) is equivalent to FxnRef(Node(identifier, args))
		/// </summary>
		public static Function Fxn(string identifier, params object[] args)
		{
			return new Function { Node = Node(identifier, args) };
		}

		public static ViperNode Param(string type, string name)
		{
			// The op named "Parameter: " + type must instantiate a ViperInputNode, or the cast
			// gives null and setting InputName throws.
			ViperInputNode input = Node("Parameter: " + type) as ViperInputNode;
			input.InputName = name;
			return input;
		}

		public static ViperNode Input(string type, string name)
		{
			ViperInputNode input = Node("Input: " + type) as ViperInputNode;
			input.InputName = name;
			return input;
		}

		public static ViperCompound Compound(string name, ViperNode node)
		{
			ViperNode output = node;
			// A compound needs an output node at its root. One is added unless the given node
			// already is one.
			if (!(node.Op is ViperCompoundOutput))
			{
				output = ViperContext.OpContext.GetOp("Output: compound").Instance();
				output.Id = NextId++;
				output.ConnectValue(node, 0, false);
			}

			ViperCompound cmpd = new ViperCompound(name, output);
			// Registering makes the compound available by identifier to later Node calls and to
			// loading.
			ViperContext.GlobalContext.RegisterOp(cmpd);
			return cmpd;
		}

		public static ViperNode Constant(string value)
		{
			int id = NextId++;
			ViperNode constNode = ViperConstant.Parse(value);
			constNode.Id = id;
			return constNode;
		}

		public static Delegate CompileNode(ViperNode node)
		{
			// A fresh Guid is used per call, so repeated compiles of the same node do not share a
			// graph identity.
			ViperGraph graph = new ViperGraph(node, node.NodeTree, "_anon_", Guid.NewGuid());
			return ViperCompiler.BuildLambda(graph).Compile();
		}

		/// <summary>
		/// Takes a compound and returns a compiled delegate - savings and loading the compound in the process.
		/// A lot of our test cases create a compound, then turn into a delegate then invoke the delegate with a context or some other data.
		/// The problem is, we interrogate the compound entirely in memory and dynamically create the compiled delegate.
		/// The compound we are testing would potentially be totally different from what we serialize.
		/// Keeping all the testing in memory would be great, but, we need to guard against the case where saving/loading changes how the compound, operates.
		///
		/// By placing this in a method, we can make all test cases that use compounds more robust and I think simpler.
		/// 1) My argument goes: The likely case for these test cases is that saving and loading will cause the same behavior.
		/// 2) If not caught, we may catch the issue later when changes are made to a compound and then serialized to a user - a very bad and frustrating experience.
		/// 3) Just dealing with the compound is easier. We don't need to keep split storing it in one place, and the node that makes up the compound in another.
		/// </summary>
		/// <param name="cmpd"></param>
		/// <returns></returns>
		public static Delegate SaveAndCompileCompound(ViperCompound cmpd)
		{
			// Directory for temporary test compounds to ensure no clashes happen
			var folder = Path.Combine(Path.GetTempPath(), "ViperTestCompounds");
			// All test compounds share this folder. A compound saved again under the same
			// identifier overwrites its earlier file.
			if (!Directory.Exists(folder))
			{
				Directory.CreateDirectory(folder);
			}
			// Save the module
			var fileName = CompoundSaveToFolder(cmpd, folder);
			Assert.IsTrue(File.Exists(fileName));

			// The load must succeed, which checks that the saved XML can be read back.
			ViperCompound cmpdLoaded = CompoundLoad(fileName);
			ViperContext.GlobalContext.RegisterOp(cmpdLoaded);
			Assert.IsNotNull(cmpdLoaded);
			
			var graph = cmpdLoaded.Graph;
			Assert.IsNotNull(graph);
			// The loaded graph is compiled, so the given compound stays unprocessed and a fault in
			// saving or loading shows in the result.
			graph.ProcessGraphTransformations();
			
			// Compile a MethodInfo from the saved file
			var methodInfo = ViperCompiler.CompileToMethodInfo(graph, fileName, true);
			Assert.IsNotNull(methodInfo);
			
			// Convert that method to a delegate for invoking
			var fxn = Util.MethodToDelegate(methodInfo);
			Assert.IsNotNull(fxn);
			return fxn;
		}
		
		public void TestCompound<T>(ViperCompound cmpd, Func<T,bool> validate, params object[] args)
		{
			// Keep track of which operators have been tested
			RecordTestedOperators(cmpd);
			
			Delegate fxn = SaveAndCompileCompound(cmpd);

			// Compiled compounds take an InstanceState as their first argument, ahead of the
			// test's own arguments.
			List<object> allArgs = new List<object>{new InstanceState()};
			allArgs.AddRange(args);
			var result = fxn.DynamicInvoke(allArgs.ToArray());
			Assert.IsNotNull(fxn);
			// The result is cast to T, so a compound returning another type throws instead of
			// failing validation.
			Assert.IsTrue(validate((T)result));
		}
		
		public void TestCompound<T>(ViperCompound cmpd, T expected, params object[] args) where T:IEquatable<T>
		{
			TestCompound<T>(cmpd, x => x.Equals(expected), args);
		}
		
		public void TestCompound<T>(ViperCompound cmpd, IEnumerable<T> expected, params object[] args) where T:IEquatable<T>
		{
			TestCompound<IArray<T>>(cmpd,x => ImmutableArray.CompareIArray(expected, x), args);
		}

		public void TestNode<T>(ViperNode node, Func<T, bool> validate)
		{
			// The compound name includes the op identifier, which also ends up in the saved file
			// name.
			ViperCompound compound = Compound("Compound_" + node.Op.Identifier + "_" + (CmpdCnt++), node);
			TestCompound(compound, validate);
		}

		public void TestNode<T>(ViperNode node, T expected)
		{
			TestNode<T>(node, x => x.Equals(expected));
		}

		public void TestNode<T>(ViperNode node, T expected, Func<T,T,bool> validate)
		{
			TestNode<T>(node, x => validate(x, expected));
		}

		public void TestNode(ViperNode node, Vector3 expected)
		{
			// This tolerates ordinary float rounding: the squared distance may be up to 1e-6.
			TestNode<Vector3>(node, x => Vector3.DistanceSquared(x, expected) <= 1e-6f);
		}

		public void TestNode<T>(ViperNode node, T[] expected)
		{
			TestNode<T>(node, expected.AsEnumerable());
		}

		public void TestNode<T>(ViperNode node, IEnumerable<T> expected)
		{
			// The result is expected to be an IArray<T> and is compared element by element with
			// the expected sequence.
			TestNode(node, (IArray<T> xs) => ImmutableArray.CompareIArray(expected, xs));
		}

		public static string CompoundSaveToFolder(ViperCompound compound, string folder)
		{
			// The file name is derived only from the identifier, so names stay stable across runs.
			var filename = Path.Combine(folder, "PaddingFileName_" + compound.Identifier + "_PaddingFileName"  + ViperFileExtensions.Instance.CompoundFileExt);
			ViperGraphToXElement(compound.Graph).Save(filename);
			return filename;
		}

		public static ViperCompound CompoundLoad(string fileName)
		{
			return ViperCompound.Load(new GraphXML(fileName), ViperContext.GlobalContext);
		}

		/// <summary>
		/// This is a small local test function to convert a graph to XML.
		/// Previously, we released a separate version of the viper plugin to.
		/// convert the data to xml.
		/// </summary>
		/// <param name="vGraph">The graph to convert to an XElement for saving</param>
		/// <returns>An XElement version of the graph.</returns>
		public static System.Xml.Linq.XElement ViperGraphToXElement(ViperGraph vGraph)
		{
			// We are saving the graph here. We should NOT have an altered version of the graph.
			if (vGraph.GraphHasBeenProcessed())
			{
				throw new Exception("The graph has been transformed for compilation. We never want to save this version of the graph.");
			}

			GraphObjectModel graphObj = GomUtilities.ViperGraphToGom(vGraph);
			return GomSerialization.SaveGraphObjectModelToXElement(graphObj);
		}

		/// <summary>
		/// Small helper function to save the viper graph to XML so it can be opened in Viper.
		/// To Test:
		/// a) Any new features of the XML need to be saved and loaded in Viper.
		/// b) We don't have to constantly close and reopen the Viper editor during debugging.
		/// </summary>
		/// <param name="vGraph">The graph to save</param>
		/// <param name="fileName">The file name to save the graph to</param>
		public static void SaveViperGraph(ViperGraph vGraph, string fileName)
		{
			ViperGraphToXElement(vGraph).Save(fileName);
		}

		/// <summary>
		/// Checks equality between the elements of two IArray's using a comparison function
		/// </summary>
		/// <param name="xs"></param>
		/// <param name="ys"></param>
		/// <param name="compareFunc">The boolean function that returns whether its two arguments are equal</param>
		/// <returns></returns>
		public static bool ArrayCompare<T>(IArray<T> xs, IArray<T> ys, Func<T, T, bool> compareFunc)
		{
			// Arrays of different lengths are unequal without calling compareFunc. Two empty
			// arrays are equal.
			if (xs.Count != ys.Count)
			{
				return false;
			}

			for (int i = 0; i < xs.Count; ++i)
			{
				if (!compareFunc(xs[i], ys[i]))
				{
					return false;
				}
			}

			return true;
		}
	}
}
