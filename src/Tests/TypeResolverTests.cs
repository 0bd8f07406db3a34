/*
 * NUnit fixture that builds small dataflow graphs with the ViperTestFramework helpers (Node, Fxn,
 * Input, Constant, Compound) and checks that the type resolver settles generic operators on
 * concrete types. Most tests wrap a Pair of constants in Unit to get a one-element array and Map a
 * pair accessor over it. Each result is checked twice with TestNode and the same predicate: once
 * through an outer typed pass-through node and once on the Map node alone. Compound tests register
 * a named compound first and then use that name as an operator. The last tests call the unifier,
 * signature rebuilding and the resolver's method lookup directly.
 */
using System.Diagnostics;
using System.Linq;
using NUnit.Framework;
using Autodesk.Sequences;
using System;
using System.Reflection;
using System.Collections.Generic;
using ViperEngine.Tests;
using ViperEngine.Util;
using static ViperEngine.Tests.TestOps;
using static ViperEngine.Util.ViperTestFramework;
using Debug = System.Diagnostics.Debug;

namespace ViperEngine.Tests {
	[TestFixture]
	public class TypeResolverTests : ViperTestFramework {
		/// <summary>
		/// Static, so it persists across tests and fixture instances; after the first SetUp it
		/// makes every later SetUp skip RegisterStaticMethods.
		/// </summary>
		public  static      bool doOnce;

		[SetUp]
		public void SetUp() {
			if (!doOnce) {
				// TestOps operators must be registered before any graph that names them is built,
				// so this runs ahead of every test body.
				ViperOp.RegisterStaticMethods(typeof(TestOps));
			}
			doOnce = true;
		}

		[Test]
		public void GenericsTestCombine1() {
			Trace.WriteLine("Purpose of this test is to make sure that we don't break anything. (Worked without mapped connections)");
			Compound("unitAsCompound", Node("Unit", Input("any", "x")));
			var argArray0 = Input("array", "intArray");
			var argArray1 = Input("array", "boolArray");
			// The Int32 and Boolean pass-throughs pin the function's argument types;
			// GenericsTestCombine2 uses the same shape with any, leaving those types to be
			// inferred.
			Function arg2 = Fxn("Multiply", Node("Pass-through: Int32"),Node("AsInt", Node("Pass-through: Boolean")));
			var combineCompound = Compound("CombineGenericsTest", Node("Combine", argArray0, argArray1, arg2));
			// Expected output is the sequence {10}, with inputs [10] and [true], which is
			// consistent with Multiply(10, AsInt(true)) for the single pair.
			TestCompound(combineCompound, Enumerable.Range(10, 1), ImmutableArray.Create(10), ImmutableArray.Create(true));
		}

		[Test]
		public void GenericsTestCombine2() {
			Trace.WriteLine("Purpose of this test is to make sure that we don't break anything. (Worked without mapped connections)");
			// Registers a compound that runs Unit on an untyped input x; the
			// Node("unitAsCompound", ...) calls below refer to it by name, so this registration
			// has to come first.
			Compound("unitAsCompound", Node("Unit", Input("any", "x")));
			var item00 = Node("unitAsCompound", Input("Int32","int1"));
			var item01 = Node("unitAsCompound", Input("Boolean", "bool1"));
			Function arg2 = Fxn("Multiply", Node("Pass-through: any"), Node("AsInt", Node("Pass-through: any")));
			var combineCompound = Compound("CombineGenericsTest", Node("Combine", item00, item01, arg2));
			// Plain 10 and true go in here, and unitAsCompound turns each into a one-element
			// array, so the expected result matches GenericsTestCombine1.
			TestCompound(combineCompound, Enumerable.Range(10, 1), 10, true);
		}
		
		[Test]
		public void GenericsTestCombine3() {
			Trace.WriteLine("Purpose of this test is to make sure that we don't break anything. (Worked without mapped connections)");
			Compound("unitAsCompound", Node("Unit", Input("any", "x")));
			var item00 = Node("unitAsCompound", Input("Int32","int1"));
			var item01 = Node("unitAsCompound", Input("Boolean", "bool1"));
			Function arg2 = Fxn("Multiply", Node("Pass-through: Int32"), Node("AsInt", Node("Pass-through: Boolean")));
			var combineCompound = Compound("CombineGenericsTest", Node("Combine", item00, item01, arg2));
			TestCompound(combineCompound, Enumerable.Range(10, 1), 10, true);
		}
		
		[Test]
		public void TuplesToItem1Test() {
			// Constant "0.0" gives the float item and "0" gives the int item; Unit wraps the pair
			// so that Map calls its function exactly once.
			var tuple023 = Node("Pair", Constant("0.0"), Constant("0"));
			var unit3 = Node("Unit", tuple023);
			// Fxn with no arguments passes PairItem1 itself as the function value that Map applies
			// to each element.
			var fxn0 = Fxn("PairItem1"); /*Item1: float*/
			var map01 = Node("Map", unit3, fxn0);
			// The outer typed pass-through forces IArray<float>, so the resolver has to agree with
			// the type Map produces; the same predicate is then run on map01, where no outer type
			// constrains it.
			var seq024 = Node("IArraySinglesPT", map01);
			{
				Func<IArray<float>, bool> pred = (IArray<float> a) => {
					if(a.Count != 1) return false;
					// Float results are compared with a 0.0001 tolerance rather than exact
					// equality.
					if(Math.Abs(a[0] - 0f) > 0.0001) return false;
					return true;
				};
				TestNode(seq024, pred);
				TestNode(map01, pred);
			}
		}
		[Test]
		public void TuplesToItem2Test() {
			var tuple023 = Node("Pair", Constant("0.0"), Constant("0"));
			var unit3 = Node("Unit", tuple023);
			var fxn0 = Fxn("PairItem2"); /*Item2: int*/
			var map01 = Node("Map", unit3, fxn0);
			var seq024 = Node("IArrayIntPT", map01);
			{ 
				Func<IArray<int>, bool> pred = (IArray<int> a) => {
					if(a.Count!=1)  return false;
					if(a[0]!=0)     return false;
					return true;
				};
				TestNode(seq024, pred);
				TestNode(map01, pred);
			}
		}
		[Test]  public void TuplesUseBothTypesTest() {
			var tuple276 = Node("Pair", Constant("0.0"), Constant("0"));
			var unit7 = Node("Unit", tuple276);
			// One pass-through node feeds both PairItem nodes, so both branches read the same
			// tuple and that open node is the function's single parameter.
			var pt8 = Node("Pass-through: tuple2");
			var seq29 = Node("Pass-through: Single", Node("PairItem1",pt8)/*Item1*/);
			var int33 = Node("Pass-through: Int32", Node("PairItem2",pt8)/*Item2*/);
			// The predicate checks floats, so the result follows the Single branch; the Int32
			// branch still has to type-check for the graph to resolve.
			var fxn17 = Fxn("IgnoreSecond", seq29, int33);
			var map35 = Node("Map", unit7, fxn17);
			var seq374 = Node("IArraySinglesPT", map35);
			{
				Func<IArray<float>, bool> pred = (IArray<float> a) => {
					if(a.Count != 1) return false;
					if(Math.Abs(a[0] - 0f) > 0.0001) return false;
					return true;
				};
				TestNode(seq374, pred);
				TestNode(map35, pred);
			}
		}
		[Test]
		public void TuplesUseItem1() {
			var tuple023 = Node("Pair", Constant("0.0"), Constant("0"));
			var unit3 = Node("Unit", tuple023);
			//              v-- passes as if generic
			var pt48 = Node("Pass-through: any", 
			                Fxn("Pass-through: Single"/*passes thru as float*/                 , Node("PairItem1")/*Item1: float*/)); 
			// The argument to Map is a Node wrapping a Fxn rather than a bare Fxn, so the function
			// value reaches Map through a pass-through typed as any.
			var map01 = Node("Map", unit3, pt48);
			var seq024 = Node("IArraySinglesPT", map01);
			{
				Func<IArray<float>, bool> pred = (IArray<float> a) => {
					if(a.Count != 1) return false;
					if(Math.Abs(a[0] - 0f) > 0.0001) return false;
					return true;
				};
				TestNode(seq024, pred);
				TestNode(map01, pred);
			}
		}
		[Test]
		public void TuplesUseItem2() {
			Trace.WriteLine("This test has never worked yet.");
			var tuple023 = Node("Pair", Constant("0.0"), Constant("0"));
			var unit3 = Node("Unit", tuple023);
			// Mirrors TuplesUseItem1 for the int item, but the Int32 pass-through is the Fxn
			// itself and has no generic wrapper.
			var fxn0 = Fxn("Pass-through: Int32"                 , Node("PairItem2")/*Item2: int*/);
			var map01 = Node("Map", unit3, fxn0);
			var seq024 = Node("IArrayIntPT", map01);
			{
				Func<IArray<int>, bool> pred = (IArray<int> a) => {
					if(a.Count!=1)  return false;
					if(a[0]!=0)     return false;
					return true;
				};
				TestNode(seq024, pred);
				TestNode(map01, pred);
			}
		}
		[Test]
		public void OneGenericTuplesToItem1Test() {
			Trace.WriteLine("This test has never worked yet.");
			// Constant "{0}" makes Item1 an array, so the mapped result is a nested array whose
			// single element is the array {0}.
			var tuple026 = Node("Pair", Constant("{0}"), Constant("0"));
			var unit3 = Node("Unit", tuple026);
			var fxn0 = Fxn("PairItem1"); /*Item1: IArray<float>*/
			var map01 = Node("Map", unit3, fxn0);
			var seq027 = Node("IArrayIArraySinglesPT", map01);
			{
				Func<IArray<IArray<float>>, bool> pred = (IArray<IArray<float>> a) => {
					if(a.Count!=1)                  return false;
					IArray<float> a0 = a[0];
					if(a0.Count != 1) return false;
					if(Math.Abs(a0[0] - 0f) > 0.0001) return false;
					return true;
				};
				TestNode(seq027, pred);
				TestNode(map01, pred);
			}
		}
		[Test]
		public void OneGenericTuplesToItem2Test() {
			// Only Item1 is an array here, so extracting Item2 still yields a flat IArray<int>
			// with one 0.
			var tuple026 = Node("Pair", Constant("{0}"), Constant("0"));
			var unit3 = Node("Unit", tuple026);
			var fxn0 = Fxn("PairItem2");/*Item2: int*/
			var map01 = Node("Map", unit3, fxn0);
			var seq027 = Node("IArrayIntPT", map01);
			{
				Func<IArray<int>, bool> pred = (IArray<int> a) => {
					if(a.Count!=1)  return false;
					if(a[0]!=0)     return false;
					return true;
				};
				TestNode(seq027, pred);
				TestNode(map01, pred);
			}
		}
		[Test]
		public void OneGenericTuplesUseBothTypesTest() {
			var tuple278 = Node("Pair", Constant("{0}"), Constant("0"));
			var unit7 = Node("Unit", tuple278);
			var pt8 = Node("Pass-through: tuple2");
			// IArraySinglesPT constrains Item1 to an array of floats, which is why the outer check
			// expects IArray<IArray<float>>.
			var seq18 = Node("IArraySinglesPT", Node("PairItem1", pt8)/*Item1*/);
			var int35 = Node("Pass-through: Int32", Node("PairItem2", pt8)/*Item2*/);
			var fxn19 = Fxn("IgnoreSecond", seq18, int35);
			var map37 = Node("Map", unit7, fxn19);
			var seq380 = Node("IArrayIArraySinglesPT", map37);
			{
				Func<IArray<IArray<float>>, bool> pred = (IArray<IArray<float>> a) => {
					if(a.Count!=1)                  return false;
					IArray<float> a0 = a[0];
					if(a0.Count != 1) return false;
					if(Math.Abs(a0[0] - 0f) > 0.0001) return false;
					return true;
				};
				TestNode(seq380, pred);
				TestNode(map37, pred);
			}
		}
		[Test]
		public void OneGenericTuplesUseItem1() {
			Trace.WriteLine("This test has never worked yet.");
			var tuple026 = Node("Pair", Constant("{0}"), Constant("0"));
			var unit3 = Node("Unit", tuple026);
			// The typed pass-through is the function body around PairItem1 and fixes the
			// function's return type to IArray<float> before Map sees it.
			var fxn0 = Fxn("IArraySinglesPT", Node("PairItem1"));/*Item1: IArray<float>*/
			var map01 = Node("Map", unit3, fxn0);
			var seq027 = Node("IArrayIArraySinglesPT", map01);
			{
				Func<IArray<IArray<float>>, bool> pred = (IArray<IArray<float>> a) => {
					if(a.Count!=1)                  return false;
					IArray<float> a0 = a[0];
					if(a0.Count != 1) return false;
					if(Math.Abs(a0[0] - 0f) > 0.0001) return false;
					return true;
				};
				TestNode(seq027, pred);
				TestNode(map01, pred);
			}
		}
		[Test]
		public void OneGenericTuplesUseItem2() {
			Trace.WriteLine("This test has never worked yet.");
			var tuple026 = Node("Pair", Constant("{0}"), Constant("0"));
			var unit3 = Node("Unit", tuple026);
			var fxn0 =
				Fxn("Pass-through: Int32"/*: int <- generic*/                    , Node("PairItem2"/*Item2: int*/));
			var map01 = Node("Map", unit3, fxn0);
			var seq027 = Node("IArrayIntPT", map01);
			{
				Func<IArray<int>, bool> pred = (IArray<int> a) => {
					if(a.Count!=1)  return false;
					if(a[0]!=0)     return false;
					return true;
				};
				TestNode(seq027, pred);
				TestNode(map01, pred);
			}
		}
		[Test]
		public void TwoGenericTuplesToItem1Test() {
			// Wrapping "0" in Unit makes Item2 a one-element array too, so both tuple items are
			// generic arrays.
			var tuple026 = Node("Pair", Constant("{0}"), Node("Unit", Constant("0")));
			var unit3 = Node("Unit", tuple026);
			var fxn0 = Fxn("PairItem1"); /*Item1: IArray<float>*/
			var map01 = Node("Map", unit3, fxn0);
			var seq027 = Node("IArrayIArraySinglesPT", map01);
			{
				Func<IArray<IArray<float>>, bool> pred = (IArray<IArray<float>> a) => {
					if(a.Count!=1)                  return false;
					IArray<float> a0 = a[0];
					if(a0.Count != 1) return false;
					if(Math.Abs(a0[0] - 0f) > 0.0001) return false;
					return true;
				};
				TestNode(seq027, pred);
				TestNode(map01, pred);
			}
		}
		[Test]
		public void TwoGenericTuplesToItem2Test() {
			var tuple026 = Node("Pair", Constant("{0}"), Node("Unit", Constant("0")));
			var unit3 = Node("Unit", tuple026);
			var fxn0 = Fxn("PairItem2");/*Item2: IArray<int>*/
			var map01 = Node("Map", unit3, fxn0);
			// Item2 is now IArray<int>, so the expected result nests one level deeper than in
			// OneGenericTuplesToItem2Test.
			var seq027 = Node("IArrayIArrayIntPT", map01);
			{
				Func<IArray<IArray<int>>, bool> pred = (IArray<IArray<int>> a) => {
					if(a.Count!=1)   return false;
					IArray<int> a0 = a[0];
					if(a0.Count!=1)  return false;
					if(a0[0]!=0)     return false;
					return true;
				};
				TestNode(seq027, pred);
				TestNode(map01, pred);
			}		}
		[Test]
		public void TwoGenericTuplesUseBothTypesTest() {
			var tuple028 = Node("Pair", Constant("{0}"), Node("Unit", Constant("0")));
			var unit7 = Node("Unit", tuple028);
			var pt8 = Node("Pass-through: tuple2");
			var seq37 = Node("IArraySinglesPT", Node("PairItem1", pt8)/*Item1*/);
			// Each branch gets its own array pass-through, so both element types have to be
			// resolved even though only the first is returned.
			var seq18 = Node("IArrayIntPT"   , Node("PairItem2", pt8)/*Item2*/);
			var fxn19 = Fxn("IgnoreSecond", seq37, seq18);
			var map38 = Node("Map", unit7, fxn19);
			var seq379 = Node("IArrayIArraySinglesPT", map38);
			{
				Func<IArray<IArray<float>>, bool> pred = (IArray<IArray<float>> a) => {
					if(a.Count!=1)                  return false;
					IArray<float> a0 = a[0];
					if(a0.Count != 1) return false;
					if(Math.Abs(a0[0] - 0f) > 0.0001) return false;
					return true;
				};
				TestNode(seq379, pred);
				TestNode(map38, pred);
			}
		}
		[Test]
		public void TwoGenericTuplesUseItem1() {
			Trace.WriteLine("This test has never worked yet.");
			var tuple026 = Node("Pair", Constant("{0}"), Node("Unit", Constant("0")));
			var unit3 = Node("Unit", tuple026);
			var fxn0 = Fxn("IArraySinglesPT", Node("PairItem1"));/*Item1: IArray<float>*/
			var map01 = Node("Map", unit3, fxn0);
			var seq027 = Node("IArrayIArraySinglesPT", map01);
			{
				Func<IArray<IArray<float>>, bool> pred = (IArray<IArray<float>> a) => {
					if(a.Count!=1)                  return false;
					IArray<float> a0 = a[0];
					if(a0.Count != 1) return false;
					if(Math.Abs(a0[0] - 0f) > 0.0001) return false;
					return true;
				};
				TestNode(seq027, pred);
				TestNode(map01, pred);
			}
		}
		[Test]
		public void TwoGenericTuplesUseItem2() {
			Trace.WriteLine("This test has never worked yet.");
			var tuple026 = Node("Pair", Constant("{0}"), Node("Unit", Constant("0")));
			var unit3 = Node("Unit", tuple026);
			// Same shape as TwoGenericTuplesUseItem1, but for the int array in Item2.
			var fxn0 = Fxn("IArrayIntPT", Node("PairItem2"));/*Item2: IArray<int>*/
			var map01 = Node("Map", unit3, fxn0);
			var seq027 = Node("IArrayIArrayIntPT", map01);
			{
				Func<IArray<IArray<int>>, bool> pred = (IArray<IArray<int>> a) => {
					if(a.Count!=1)   return false;
					IArray<int> a0 = a[0];
					if(a0.Count!=1)  return false;
					if(a0[0]!=0)     return false;
					return true;
				};
				TestNode(seq027, pred);
				TestNode(map01, pred);
			}
		}
		[Test]
		public void CompoundWithConfusingGenerics() {
			// Four untyped inputs each pass through ToString and are concatenated in order a, b,
			// c, d; each any slot has to resolve on its own.
			Compound(
				"CompoundWithConfusingGenerics",                                             Node("ConcatenateStrings",
						Node("ConcatenateStrings",    Node("ToString", Input("any", "a")), 
							      Node("ToString", Input("any", "b"))),
						Node("ConcatenateStrings",                              Node("ToString", Input("any", "c")), 
						                                        Node("ToString", Input("any", "d")))));
			// The caller gives String and Int32 in alternating slots, so the compound cannot
			// resolve all four any inputs to a single type.
			var unitAsCompound = Compound("testTheCompound",Node("CompoundWithConfusingGenerics",
				/*:=*/Input("String", "a"),                                                          
				/*:=*/Input("Int32" , "b"),                                                          
				/*:=*/Input("String", "c"),                                                          
				/*:=*/Input("Int32" , "d")));                                                        
			// Trace: "a" + "2" + "c" + "4" gives "a2c4".
			TestCompound(unitAsCompound, "a2c4", "a", 2, "c", 4);
		}
		[Test]
		public void CompoundWithConfusingGenerics2() {
			var argArray0 = Input("any", "values");
			// The same input node feeds both Aggregate's sequence and DefaultValueOfElement, so
			// the compound should expose one parameter, with the seed and the result typed as its
			// element.
			var result = Compound("CompoundWithConfusingGenerics2", Node("Aggregate", argArray0, Node("DefaultValueOfElement", argArray0) , Fxn("Add")) );
			// A single parameter confirms that the reused input node was not duplicated.
			Assert.IsTrue(result.MethodInfo.GetParameters().Length == 1);
			Type argType = result.MethodInfo.GetParameters()[0].ParameterType;
			Assert.IsTrue(argType.IsTypeIArray());
			// The return type must equal the array's element type T, which ties Aggregate's result
			// to the input elements.
			Assert.IsTrue(argType.GetGenericArguments()[0] == result.MethodInfo.ReturnType);
		}
		[Test]
		public void CompoundInterfaceTest() {
			// The null argument leaves At's second slot open, and Map fills it with each index.
			var compoundMI = Compound("SelectByIndex_Test", 
				Node("Map", Input("array", "indices"), 
				            Fxn("At", Input("array", "array"), null))).MethodInfo;
			// Both array inputs resolve to one shared type parameter, so exactly one generic
			// parameter is expected.
			Assert.IsTrue(compoundMI.GetGenericParameters().ToArray().Count() == 1);
		}

		[Test]
		public void UnifierBindsARepeatedVariableOnce() {
			var x = new Unifier.Variable("X", null);
			var one = new Unifier.Constant("1", 1);
			// Unifying [X, 1] with [X, X] binds X to the constant 1 from the second position; the
			// shared variable must end up with that single binding.
			var bindings = Unifier.Unify(new Unifier.List(new Unifier.Element[] { x, one }), new Unifier.List(new Unifier.Element[] { x, x }));
			Assert.AreSame(one, bindings["X"]);

			// Resolving [X, X] against the bindings replaces every X with the same bound constant
			// instance.
			var resolved = (Unifier.List)Unifier.ResolveVariables(bindings, new Unifier.List(new Unifier.Element[] { x, x }), new HashSet<Unifier.Variable>());
			Assert.IsTrue(resolved.Elements.All(e => e == one));
		}

		[Test]
		public void GenericSignaturesRebuildFromBindings() {
			var graph = new ViperGraph(Node("Unit"));
			// Transformations run before the root node's operator method is read.
			graph.ProcessGraphTransformations();
			var unit = graph.RootNode;
			var unitDefinition = unit.MethodInfoRawOperator.GetGenericMethodDefinition();
			var unifier = new TypeUnifier();
			// Unifying Unit's generic definition with int binds its type argument, so resolving
			// the open return type gives IArray<int>.
			unifier.UnifyMethod(unit, unitDefinition, typeof(int));
			Assert.AreEqual(typeof(IArray<int>), unifier.ResolveGenerics(unitDefinition.ReturnType));
			Assert.AreEqual(typeof(int), unifier.ResolveGenerics(unitDefinition.GetGenericArguments()[0]));

			var unitOfFloat = unitDefinition.MakeGenericMethod(typeof(float));
			// The method was already built with float, yet rebuilding it with int yields
			// IArray<int>: BuildConcreteMethod takes the given types rather than the existing
			// ones.
			Assert.AreEqual(typeof(IArray<int>), Util.Util.BuildConcreteMethod(unitOfFloat, new[] { typeof(int) }).ReturnType);
			// A void return maps to Action, not a Func type.
			Assert.AreEqual(typeof(Action), Util.Util.MakeFuncType(typeof(void)));
		}

		[Test]
		public void ContinueOnErrorKeepsTheOperatorSignature() {
			// Count is processed in its own graph, so the resolver built on the Unit graph below
			// has no type recorded for it.
			var count = new ViperGraph(Node("Count"));
			count.ProcessGraphTransformations();
			var unit = new ViperGraph(Node("Unit", 1));
			unit.ProcessGraphTransformations();
			// Count is not in the resolved graph, so its IArray<T> parameter has no type set.
			var method = new ViperGraphTypeResolver(unit, true).GetNodeAsFunctionMethodInfo(count.RootNode);
			// Even without a resolved input type, the returned method keeps Count's int return
			// type.
			Assert.AreEqual(typeof(int), method.ReturnType);
		}
	}
}
