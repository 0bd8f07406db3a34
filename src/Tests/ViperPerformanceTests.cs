/*
 * Builds dataflow graphs from Range, Map, Filter and function nodes using the inherited Compound,
 * Node, Fxn and Input helpers, compiles each graph to a delegate, and checks it against a
 * hand-written ImmutableArray version of the same computation. Each check passes both lambdas to
 * Performance.CompareFunction along with the compound's identifier and CompareIArray<int>, and
 * asserts that it returns true. Compiled delegates run through DynamicInvoke with a new
 * InstanceState on every call. TestOps provides pass-through operators typed on int and float
 * arrays.
 */
#region Using Statements

using System;
using System.Linq;
using Autodesk.Sequences;
using NUnit.Framework;
using ViperEngine.Util;

#endregion

namespace ViperEngine.Tests
{
	// NOTE:: must be inside .Tests namespace to take advantage of auto-loading
	// of test operators, etc.


	// >>>>>>>>>>>>>>>>>>>>>>>>>>>NOTE<<<<<<<<<<<<<<<<<<<<<<<<<<<
	// >>> You must rebuild ops assembly else loaded ops will not match.<<<
	// >>>>>>>>>>>>>>>>>>>>>>>>>>>NOTE<<<<<<<<<<<<<<<<<<<<<<<<<<<


	[TestFixture]
	public class ViperPerformanceTests : ViperTestFramework
	{
		[Test]
		public void TestClosure()
		{
			// The same count drives both the outer and the inner Range, so the result is 10000
			// arrays of 10000 ints each, or 100,000,000 products.
			int cnt = 10000;

			// An Int32 input named i is the first operand of Multiply, and the second slot is left
			// null; the reference c1 below computes j * i, with i the outer element and j the
			// inner one.
			var value = Input("Int32", "i");
			var simpleFxn = Compound("SimpleFxn",
				Node("Map",
					Node("Range", cnt),
					Fxn("Multiply", value, null)
				));

			// Each outer Range element is mapped through SimpleFxn, which matches c1, where the
			// outer i scales every inner array.
			var c = Compound("TestClosure",
				Node("Map",
					Node("Range", cnt),
					Fxn("SimpleFxn")));

			// Compilation happens once, outside both lambdas, so c2 measures only invocation.
			Delegate d1 = c.Compile();

			// For example, when i is 3 the inner array is 0, 3, 6, 9 and so on.
			var c1 = new Func<IArray<IArray<int>>>(() =>
				ImmutableArray.Select<int, IArray<int>>(
					ImmutableArray.Range(cnt),
					(int i) =>
						ImmutableArray.Select<int, int>(
							ImmutableArray.Range(cnt),
							(int j) =>
							{
								return j * i;
							}))); 

			var c2 = new Func<IArray<IArray<int>>>(()=>
				{
					// The cast is needed because DynamicInvoke returns object.
					return (IArray<IArray<int>>)d1.DynamicInvoke(new InstanceState());
				});

			// CompareFunction receives a label, both functions and an element comparer; the test
			// fails when it returns false.
			Assert.IsTrue(Performance.CompareFunction(c.Identifier, c1, c2, ImmutableArray.CompareIArray<int>));

		}


		[Test]
		public void TestFreeNodes()
		{
			int cnt = 10000;

			// f has type function1, and Apply1 applies it to i inside ApplyCompound.
			var f = Input("function1", "f");
			var i = Input("Int32", "i");

			// The return value is discarded because the compound is referred to below only by its
			// name, ApplyCompound.
			Compound("ApplyCompound",
				Node("Apply1", f, i)
			);

			Compound("test_PlusOne",
				Node("Add", 
					Input("Int32", "i"),
					Node("One")
				)
			);

			// test_PlusOne is passed both as the mapped function and, nested inside ApplyCompound,
			// as the function argument, with the value slot left null.
			var c = Compound("TestClosure",
				Node("Map",
					Node("Range", cnt),
					Fxn("test_PlusOne",
						Node("ApplyCompound",
							Fxn("test_PlusOne"),
							null
						)
					)
				));


			// Only successful compilation is checked here; no output is compared.
			Assert.IsNotNull(c.Compile());
		}

		[Test]
		public void PerformanceTests()
		{
			{			
				// Each case sits in its own brace block so the names c, d1, c1 and c2 can be
				// reused; each case covers 4,000,000 elements.
				var cnt = 4000000;
				var c = Compound("MapTest1",
					Node("Map",
						Node("Range", cnt),
						Fxn("Multiply", 2)
					));

				Delegate d1 = c.Compile();

				var c1 = new Func<IArray<int>>(() =>
					ImmutableArray.Select<int, int>(
						ImmutableArray.Range(cnt),
						(int i) =>
						{
							return i * 2;
						}));

				var c2 = new Func<IArray<int>>(() =>
					(IArray<int>)d1.DynamicInvoke(new InstanceState()));

				Assert.IsTrue(Performance.CompareFunction(c.Identifier, c1, c2, ImmutableArray.CompareIArray<int>));
		
			}

			{
				var cnt = 4000000;
				// The element 5 becomes 10 and then 30.
				var c = Compound("MapTestChained1",
					Node("Map",
						Node("Map",
							Node("Range", cnt),
							Fxn("Multiply", 2)
						),
						Fxn("Multiply", 3)
					));

				Delegate d1 = c.Compile();

				var c1 = new Func<IArray<int>>(() =>
					ImmutableArray.Select<int, int>(
						ImmutableArray.Select<int, int>(
							ImmutableArray.Range(cnt),
							(int i) =>
							{
								return i * 2;
							}),
						(int j) =>
						{
							return j * 3;
						}));

				var c2 = new Func<IArray<int>>(() =>
					(IArray<int>)d1.DynamicInvoke(new InstanceState()));

				Assert.IsTrue(Performance.CompareFunction(c.Identifier, c1, c2, ImmutableArray.CompareIArray<int>));
			}

			
			{
				var cnt = 4000000;
				// The element 5 becomes 10, then 30, then 120; the largest value, 3,999,999 × 24,
				// still fits in an int.
				var c = Compound("MapTestChained2",
					Node("Map",
						Node("Map",
							Node("Map",
								Node("Range", cnt),
								Fxn("Multiply", 2)
							),
							Fxn("Multiply", 3)
						),
						Fxn("Multiply", 4)
					));

				Delegate d1 = c.Compile();


				var c1 = new Func<IArray<int>>(() =>
					ImmutableArray.Select<int, int>(
						ImmutableArray.Select<int, int>(
							ImmutableArray.Select<int, int>(
								ImmutableArray.Range(cnt),
								(int i) =>
								{
									return i * 2;
								}),
							(int j) =>
							{
								return j * 3;
							}),
						(int k) =>
						{
							return k * 4;
						}));

				var c2 = new Func<IArray<int>>(() =>
					(IArray<int>)d1.DynamicInvoke(new InstanceState()));

				Assert.IsTrue(Performance.CompareFunction(c.Identifier, c1, c2, ImmutableArray.CompareIArray<int>));
			
			}


			{
				var cnt = 4000000;
				// Modulo with a null first slot takes each element mod 2, so only even numbers
				// survive: 2,000,000 of them.
				var c = Compound("FilterTest1", 
					Node("Filter", 
							Node("Range", cnt),
							Fxn("Equal", Node("Modulo", null, 2), 0)
					));

				Delegate d1 = c.Compile();

				var c1 = new Func<IArray<int>>(() =>
					ImmutableArray.Where<int>(
							ImmutableArray.Range(cnt),
							(int i) =>
							{
								return i % 2 == 0;
							}));

				var c2 = new Func<IArray<int>>(() =>
					(IArray<int>)d1.DynamicInvoke(new InstanceState()));

				Assert.IsTrue(Performance.CompareFunction(c.Identifier, c1, c2, ImmutableArray.CompareIArray<int>));
			
			}


			{
				var cnt = 4000000;
				// The two filters together keep multiples of 6, which gives 666,667 elements from
				// 0 through 3,999,996.
				var c = Compound("FilterTestChained1",
					Node("Filter",
						Node("Filter",
							Node("Range", cnt),
							Fxn("Equal", Node("Modulo", null, 2), 0)
						),
							Fxn("Equal", Node("Modulo", null, 3), 0)
					));

				Delegate d1 = c.Compile();

				var c1 = new Func<IArray<int>>(() =>
					ImmutableArray.Where<int>(
						ImmutableArray.Where<int>(
							ImmutableArray.Range(cnt),
							(int i) =>
							{
								return i % 2 == 0;
							}),
						(int ii) =>
						{
							return ii % 3 == 0;
						})
					);

				var c2 = new Func<IArray<int>>(() =>
					(IArray<int>)d1.DynamicInvoke(new InstanceState()));

				Assert.IsTrue(Performance.CompareFunction(c.Identifier, c1, c2, ImmutableArray.CompareIArray<int>));
			
			}


			{
				var cnt = 4000000;
				// Multiples of 2, 3 and 4 together are multiples of 12, which gives 333,334
				// elements.
				var c = Compound("FilterTestChained2",
					Node("Filter",
						Node("Filter",
							Node("Filter",
								Node("Range", cnt),
								Fxn("Equal", Node("Modulo", null, 2), 0)
							),
							Fxn("Equal", Node("Modulo", null, 3), 0)
						),
						Fxn("Equal", Node("Modulo", null, 4), 0)
					));

				Delegate d1 = c.Compile();

				var c1 = new Func<IArray<int>>(() =>
					ImmutableArray.Where<int>(
						ImmutableArray.Where<int>(
							ImmutableArray.Where<int>(
								ImmutableArray.Range(cnt),
								(int i) =>
								{
									return i % 2 == 0;
								}),
							(int ii) =>
							{
								return ii % 3 == 0;
							}),
						(int iii) =>
						{
							return iii % 4 == 0;
						})
					);

				var c2 = new Func<IArray<int>>(() =>
					(IArray<int>)d1.DynamicInvoke(new InstanceState()));

				Assert.IsTrue(Performance.CompareFunction(c.Identifier, c1, c2, ImmutableArray.CompareIArray<int>));
			
			}
		}
	}





	[Category("Test Operators")] // used by ViperTestFramework to pick up test ops.
	public class TestOps
	{
		/// <summary>
		/// Each operator returns its argument unchanged, so it serves only to give the framework an
		/// operator whose signature carries the named array type.
		/// </summary>
		[Description("Test op used to accept a type of IArray of Singles.")]
		public static IArray<float> IArraySinglesPT(IArray<float> a)
		{
			return a;
		}

		[Description("Test op used to accept a type of IArray of integers.")]
		public static IArray<int> IArrayIntPT(IArray<int> a)
		{
			return a;
		}

		[Description("Test op used to accept a type of IArray of IArray of Singles.")]
		public static IArray<IArray<float>> IArrayIArraySinglesPT(IArray<IArray<float>> a)
		{
			return a;
		}

		[Description("Test op used to accept a type of IArray of IArray of integers.")]
		public static IArray<IArray<int>> IArrayIArrayIntPT(IArray<IArray<int>> a)
		{
			return a;
		}
	}
}
