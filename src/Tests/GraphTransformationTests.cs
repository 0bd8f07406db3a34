/*
 * Tests how the mapped-connections transformation marks nodes as IsMapped, meaning they are
 * applied to each element of an array input. Graphs are built with the inherited Node, Fxn,
 * Constant, Input and Compound helpers. Some tests run MappedConnectionsResolver.ResolveNodes on
 * the flattened NodeTree themselves, and others rely on the ViperGraph constructor to set
 * IsMapped. TestNode and TestCompound evaluate a graph and pass its typed result to a predicate
 * that returns false on any mismatch. The last tests use reflection on TestMethod to check how
 * Util.AreTypesCompatible treats generic parameters, tuples and IArray types.
 */
using NUnit.Framework;
using System;
using System.Linq;
using Autodesk.Sequences;
using Microsoft.Xna.Framework;

using static ViperEngine.ViperPrimitiveOps;
using ViperEngine.Util;

namespace ViperEngine.Tests
{
    using Util = ViperEngine.Util.Util;

    [TestFixture]
    public class GraphTransformationTests : ViperTestFramework
    {
        /// <summary>
        /// Only checks that each operator name resolves in the op context; AreNotSame(null, x)
        /// passes whenever GetOp returns a non-null reference, so a missing operator fails with the
        /// shared message.
        /// </summary>
        [Test]
        public void MappedConnectionsTests1()
        {
            // Can find bound operators
            Assert.AreNotSame(null, ViperContext.OpContext.GetOp("Count"), "Mapped Connection Operator not found");
            Assert.AreNotSame(null, ViperContext.OpContext.GetOp("IntArrayMinimum"), "Mapped Connection Operator not found");
            Assert.AreNotSame(null, ViperContext.OpContext.GetOp("Append"), "Mapped Connection Operator not found");
            Assert.AreNotSame(null, ViperContext.OpContext.GetOp("At"), "Mapped Connection Operator not found");
            Assert.AreNotSame(null, ViperContext.OpContext.GetOp("Range"), "Mapped Connection Operator not found");
            Assert.AreNotSame(null, ViperContext.OpContext.GetOp("Map"), "Mapped Connection Operator not found");
            Assert.AreNotSame(null, ViperContext.OpContext.GetOp("Pass-through: Int32"), "Mapped Connection Operator not found");
            Assert.AreNotSame(null, ViperContext.OpContext.GetOp("Int32EmptyArray"), "Mapped Connection Operator not found");
        }

        [Test]
        public void MappedConnectionsTests2()
        {
            // Test the Mapped Connections optimization
            var root1 = Node("Cos",
                            Node("RangeInclusiveFloat", 3));

            // The resolver runs by hand over the flattened tree, so this test checks the resolver
            // alone: Cos receives the range array and must be marked mapped, while the range
            // producer itself must not be.
            MappedConnectionsResolver.ResolveNodes(root1.NodeTree.ToArray());

            foreach (ViperNode n in root1.NodeTree)
            {
                if (n.Op.Identifier == "Cos" && !n.IsMapped)
                {
                    Assert.Fail("Did not correctly identify a mapped connection.");
                }
                else if (n.Op.Identifier == "RangeInclusiveFloat" && n.IsMapped)
                {
                    Assert.Fail("Did not correctly identify a mapped connection.");
                }
            }
        }

        [Test]
        public void MappedConnectionsTests3()
        {
            // Test the Mapped Connections optimization in ViperGraph class
            var baseline = new ViperGraph(Node("Cos",
                                            Node("RangeInclusiveFloat", 3)));

            // There is no explicit resolver call here: constructing the ViperGraph must mark the
            // nodes, with the same expectations as the previous test.
            foreach (ViperNode n in baseline.NodeTree)
            {
                if (n.Op.Identifier == "Cos" && !n.IsMapped)
                {
                    Assert.Fail("Did not correctly identify a mapped connection.");
                }
                else if (n.Op.Identifier == "RangeInclusiveFloat" && n.IsMapped)
                {
                    Assert.Fail("Did not correctly identify a mapped connection.");
                }
            }
        }

        /// <summary>
        /// There are no assertions, so this test passes as long as building the compound around a
        /// mapped Cos raises no exception.
        /// </summary>
        [Test]
        public void MappedConnectionsTests4()
        {
            // Test the Mapped Connections optimization in ViperCompound class
            var baseline = Compound("MappedCosineComp",
                                            Node("Cos",
                                            Node("RangeInclusiveFloat", 3)));
        }

        [Test]
        public void MappedConnectionsTests5()
        {
            // Test manual mapped node connections, assign a constant to a mapped node inline
            var baseline5 = Node("Cos",
                            Node("RangeInclusiveFloat", 3));

            // The expected values are cos(0), cos(0.5) and cos(1), so a RangeInclusiveFloat of 3
            // yields 0, 0.5 and 1 and Cos is applied to each element; the 0.0001 tolerance absorbs
            // float rounding.
            TestNode(baseline5, (IArray<float> a) => {
                                if (a.Count != 3) return false;
                                if (Math.Abs(a[0] - 1) > 0.0001f) return false;
                                if (Math.Abs(a[1] - 0.877582550f) > 0.0001f) return false;
                                if (Math.Abs(a[2] - 0.54030228f) > 0.0001f) return false;
                                return true;
                                }
                        );
        }

        [Test]
        public void MappedConnectionsTests6()
        {
            // These reference arrays mirror the two constants below and are used only to compute
            // the expected element-wise powers: 1^2 = 1, 2^3 = 8 and 3^2 = 9.
            var x = ImmutableArray.Create(new[] { 1f, 2f, 3f });
            var power = ImmutableArray.Create(new[] { 2f, 3f, 2f });

            // Test manual mapped node connections, assign a constant to a mapped node inline with constant intialization
            var baseline6 = Node("Pow",
                            Constant("{1,2,3}"),
                            Constant("{2,3,2}")
                            );

            // Both Pow arguments are arrays, so the expected values pair them element by element
            // rather than treating either one as a scalar.
            TestNode(baseline6, (IArray<float> a) => {
                                if (a.Count != 3) return false;
                                if (Math.Abs(a[0] - MathOps.Pow(x[0], power[0])) > 0.0001f) return false;
                                if (Math.Abs(a[1] - MathOps.Pow(x[1], power[1])) > 0.0001f) return false;
                                if (Math.Abs(a[2] - MathOps.Pow(x[2], power[2])) > 0.0001f) return false;
                                return true;
                                }
                        );
        }

        [Test]
        public void MappedConnectionsTests7()
        {
            // Test index for mapped node
            var baseline7 = Node("At",
                                    Node("Cos",
                                        Node("RangeInclusiveFloat", 3)),
                                    0
                                 );

            // At with index 0 picks the first element of the mapped Cos output, cos(0) = 1, so the
            // result is a scalar float rather than an array.
            TestNode(baseline7, (float a) =>
                            {
                                if (Math.Abs(a - 1) > 0.0001f) return false;
                                return true;
                            }
                        );
        }

        [Test]
        public void MappedConnectionsTests8()
        {
            // Test a mapped node feeding another node
            var root = Node("Combine",
                            Node("Cos",
                                Node("RangeInclusiveFloat", 3)),
                            Node("RangeInclusiveFloat", 3),
                            Fxn("Multiply"));

            // Combine multiplies the mapped cosines by the same range element by element: 1 × 0 =
            // 0, 0.87758 × 0.5 = 0.43879 and 0.54030 × 1 = 0.54030.
            TestNode(root, (IArray<float> a) => {
                                if (a.Count != 3) return false;
                                if (Math.Abs(a[0] - 0.0f) > 0.0001f) return false;
                                if (Math.Abs(a[1] - 0.43879128f) > 0.0001f) return false;
                                if (Math.Abs(a[2] - 0.54030228f) > 0.0001f) return false;
                                return true;
                                }
                        );
        }


        [Test]
        public void MappedConnectionsTests9()
        {
            // Test array on mapped node RESULTS in empty array.
            var root = Node("Combine",
                            Node("Cos",
                                Node("RangeInclusiveFloat", 3)),
                            Constant("{}"),
                            Fxn("Multiply"));

            // Combining a three-element array with an empty constant must give an empty result.
            TestNode(root, (IArray<float> a) => {
                                if (a.Count != 0) return false;
                                return true;
                                }
                        );
        }

        [Test]
        public void MappedConnectionsTests10()
        {
            // Test a compound with a mapped node
            var cos = Fxn("Cos", Node("RangeInclusiveFloat"));
            // cos is a function value that wraps Cos over a range whose count is left open; Apply1
            // supplies that count from the compound's Int32 input x.
            var apply1 = Node("Apply1", cos, Input("Int32", "x"));
            var compound = Compound("test5", apply1);

            // With x = 2 the range is 0 and 1, so the expected output is cos(0) = 1 and cos(1) =
            // 0.54030228.
            TestCompound(compound, ImmutableArray.ToEnumerable(ImmutableArray.Create(new[] { 1.0f, 0.54030228f })), 2);
        }

        [Test]
        public void MappedConnectionsTests11()
        {
            // nested mapped node case.
            var root = Node("At", 
                            Node("Sin",
                                Node("Cos",
                                    Node("RangeInclusiveFloat", 3))),
                            0);

            // Two mapped operators are stacked: Sin applies per element to the mapped output of
            // Cos, so element 0 is sin(cos(0)) = sin(1) ≈ 0.841471.
            TestNode(root, (float a) =>
            {
                if (Math.Abs(a - 0.84147095680236816f) > 0.0001f) return false;
                return true;
            }
            );

        }

        [Test]
        public void MappedConnectionsTests12()
        {
            // With floatAsInt operator.
            ViperNode root = Node("IntArrayMinimum",
                                    Node("If", 
                                        true, 
                                            Node("FloatAsInt", 
                                                 Node("Pow", 
                                                        Constant("{2,2,2}"), 
                                                        2.0f)
                                                 ),
                                            Node("FloatAsInt", Constant("{-1,-1,-1}"))
                                        )
                                 );

            // The If condition is the constant true, so only the Pow branch reaches
            // IntArrayMinimum; both FloatAsInt nodes must still be mapped because each one
            // receives an array.
            ViperGraph graph = new ViperGraph(root);

            int i = 0;
            foreach(ViperNode n in graph.NodeTree)
            {
                if (n.Op.Identifier == "FloatAsInt")
                {
                    i++;
                    Assert.IsTrue(n.IsMapped);
                }
            }
            // Exactly two FloatAsInt nodes exist in the tree, so this count fails if the loop
            // matched none and the IsMapped asserts never ran.
            Assert.IsTrue(i == 2);

            i = 0;
            foreach (ViperNode n in graph.NodeTree)
            {
                if (n.Op.Identifier == "Pow")
                {
                    i++;
                    Assert.IsTrue(n.IsMapped);
                }
            }
            // Pow raises each element of {2,2,2} to the scalar 2.0, so it is mapped as well;
            // together with the two FloatAsInt nodes that makes the three counted next, so no
            // other node, neither If nor IntArrayMinimum, may be mapped.
            Assert.IsTrue(i == 1);

            // check for the fixing uncertain mapping with known evaluated node.
            Assert.IsTrue(graph.NodeTree.Count(node => node.IsMapped) == 3);

            // The true branch evaluates to {4,4,4}, so the minimum is 4.
            TestNode(root,
                        (int min) =>
                        {
                            if (min != 4) return false;
                            return true;
                        }
                        );
        }

        [Test]
        public void MappedConnectionsTests13()
        {
            // Registers a compound that wraps its first input in a one-element array and appends
            // the second; the return value is discarded because the next node calls the compound
            // by name.
            Compound("test_Array2",Node(
                               "Output: compound",
                               Node(
                                "Append",
                                Node("Unit", Input("any", "First")),
                                Input("any", "Second")
                            )));

            // Input and output types that are Vector3 and IArray.
            ViperNode testNode = Node("Multiply",
                                Node("test_Array2", Constant("[2,3,4]"), Constant("[5,6,7]")),
                                Constant("[0.5, 0.5, 0.5]"));

            // The two three-element constants become a two-element array that the predicate reads
            // as Vector3s, and Multiply must be mapped so that the 0.5 scaling reaches each
            // vector: (2,3,4) → (1,1.5,2) and (5,6,7) → (2.5,3,3.5).
            ViperGraph baseline = new ViperGraph(testNode);

            int i = 0;
            foreach(ViperNode n in baseline.NodeTree)
            {
                if (n.Op.Identifier == "Multiply")
                {
                    i++;
                    Assert.IsTrue(n.IsMapped);
                }
            }

            Assert.IsTrue(i == 1);

            TestNode(testNode, (IArray<Vector3> a) =>
                             {
                                 if (a.Count != 2) return false;
                                 if (Math.Abs(a[0].X - 1.0f) > 0.0001f) return false;
                                 if (Math.Abs(a[0].Y - 1.5) > 0.0001f) return false;
                                 if (Math.Abs(a[0].Z - 2.0f) > 0.0001f) return false;
                                 if (Math.Abs(a[1].X - 2.5) > 0.0001f) return false;
                                 if (Math.Abs(a[1].Y - 3.0f) > 0.0001f) return false;
                                 if (Math.Abs(a[1].Z - 3.5) > 0.0001f) return false;
                                 return true;
                             }
                        );
        }

        [Test]
        public void MappedConnectionsTests14()
        {
            // Testing another permutiation of the optimization above, but check for no mapped nodes.
            Compound("test2_Array2", Node(
                              "Output: compound",
                              Node(
                               "Append",
                               Node("Unit", Input("any", "First")),
                               Input("any", "Second")
                           )));

            // This uses the same append compound, fed a float range and the scalar 1; the compound
            // node itself must stay unmapped.
            ViperGraph graph = new ViperGraph(Node("test2_Array2",
                                    Node("RangeInclusiveFloat", 3),
                                    1));

            int i = 0;
            foreach (ViperNode n in graph.NodeTree)
            {
                if (n.Op.Identifier == "test2_Array2")
                {
                    i++;
                    Assert.IsTrue(!n.IsMapped);
                }
            }
            Assert.IsTrue(i == 1);
        }

        [Test]
        public void MappedConnectionsTests15()
        {
            // A permutation of the hg_RandomElements compound.

            ViperNode left_At = Input("array", "array");
            // Add and Modulo receive the Range array, so they run per element and produce count
            // indexes, each offset by seed and wrapped by the length of the array input.
            var _foo = Node("At", left_At, Node("Modulo", Node("Add", Input("Int32", "seed"), Node("Range", Input("Int32", "count"))), Node("Count", left_At)));

            var comp = Compound("RandomElements_MappedConnectionsTests15", _foo).MethodInfo;

            // The compiled method must take the array input followed by the two Int32 inputs, and
            // it must return an IArray with the same element type as the input, since At only
            // selects existing elements.
            var pars = comp.GetParameters().Select(p => p.ParameterType).ToArray();

            Assert.IsTrue(pars.Length == 3);
            Assert.IsTrue(ImmutableArray.IsTypeIArray(pars[0]));
            Assert.IsTrue(pars[1] == typeof(Int32));
            Assert.IsTrue(pars[2] == typeof(Int32));
            Assert.IsTrue(ImmutableArray.IsTypeIArray(comp.ReturnType));

            var t1 = ImmutableArray.GetIArrayType(pars[0]);
            var t2 = ImmutableArray.GetIArrayType(comp.ReturnType);

            Assert.IsTrue(t1 == t2);
        }

        [Test]
        public void MappedConnectionsTests16()
        {
            // Case where an operator resolves to a function and is later
            // mapped over a single element.

            var root_eval = Fxn("Sqrt", Node("At", Node("Unit", Constant("{1,4,9}")), null));

            // root_eval is a function because the At index is null and left open, so Map supplies
            // each value from Indexes. At picks from a one-element array holding {1,4,9}, and
            // Sqrt, mapped over that inner array, gives {1,2,3}.
            var fxn1_in_comp = Node("Map", Input("array", "Indexes"), root_eval);

            var compound = Compound("Mapped node in a Function", fxn1_in_comp);

            // Calling the compound with Unit(0) maps over the single index 0, so the result holds
            // exactly one array.
            var test_root_fxn_compound = Compound("Call the compound", Node("Mapped node in a Function", Node("Unit", Constant("0"))));

            TestCompound(test_root_fxn_compound,
                        (IArray<IArray<float>> result) =>
                        {
                            if (result.Count != 1) return false;
                            var a = result[0];
                            if (Math.Abs(a[0] - 1) > 0.0001f) return false;
                            if (Math.Abs(a[1] - 2) > 0.0001f) return false;
                            if (Math.Abs(a[2] - 3) > 0.0001f) return false;
                            return true;
                        }
                        );
        }

        [Test]
        public void MappedConnectionsTests17()
        {
            // Unit wraps one pair in an array, so PairItem1 receives an array of pairs and must be
            // mapped, yielding a one-element array of the first items.
            ViperNode root = Node("PairItem1", Node("Unit", Node("Pair", Constant("string"), Constant("1"))));

            MappedConnectionsResolver.ResolveNodes(root.NodeTree.ToArray());

            foreach (ViperNode n in root.NodeTree)
            {
                if (n.Op.Identifier == "PairItem1" && !n.IsMapped)
                {
                    Assert.Fail("Did not correctly identify a mapped connection.");
                }
            }

            TestNode(root, (IArray<string> result) =>
            {
                             {
                                 if (result.Count != 1) return false;
                                 if (result[0] != "string") return false;
                                 return true;
                             }
                         }
                        );
        }

        [Test]
        public void MappedTypesCSharpTest()
        {
            #region canary tests on use of IArray

            // The return type of TestMethod and its third parameter are both the generic parameter
            // U, so reflection must report the same Type for each; wrapping each in IArray<> and
            // reading the element type back must keep them equal.
            System.Reflection.MethodInfo methodInfo = typeof(GraphTransformationTests).GetMethod("TestMethod");
            Type type0 = methodInfo.ReturnType;
            var ts = methodInfo.GetParameters().Select(p => p.ParameterType).ToList();
            if (type0 != ts[2])
            {
                Assert.Fail("The types were not the same");
            }
            Type typeIArray0 = typeof(IArray<>).MakeGenericType(type0);
            Type typeIArray1 = typeof(IArray<>).MakeGenericType(ts[2]);
            if (typeIArray0 != typeIArray1)
            {
                Assert.Fail("The types were not the same");
            }

            Type elementType0 = ImmutableArray.GetIArrayType(typeIArray0);
            Type elementType1 = ImmutableArray.GetIArrayType(typeIArray1);
            if (elementType0 != elementType1)
            {
                Assert.Fail("The types were not the same");
            }

            #endregion
        }

        public U TestMethod<T, U>(int i, T ttt, U uuu)
        {
            return uuu;
        }

        [Test]
        public void TestTypeCompatibilityCheck()
        {
            Assert.IsTrue(!Util.AreTypesCompatible(typeof(int), typeof(string)));

            // graph of one operator vs. another
            Assert.IsTrue(!Util.AreTypesCompatible(Util.GetFuncTypeFromArgCount(1), Util.GetFuncTypeFromArgCount(2)));
            Assert.IsTrue(!Util.AreTypesCompatible(Util.GetFuncTypeFromArgCount(1), Util.GetActionTypeFromArgCount(1)));

            // Identical tuple types are compatible, and changing one argument from string to float
            // makes them incompatible.
            Assert.IsTrue(Util.AreTypesCompatible(typeof(Tuple<int, string>), typeof(Tuple<int, string>)));
            Assert.IsTrue(!Util.AreTypesCompatible(typeof(Tuple<int, string>), typeof(Tuple<int, float>)));

            // type0 and type1 are the generic parameters T and U of TestMethod; the following
            // assertions expect a generic parameter to match another parameter, a concrete float
            // or int, and an IArray.
            var ts = typeof(GraphTransformationTests).GetMethod("TestMethod").GetParameters();
            Type type0 = ts[1].ParameterType;
            Type type1 = ts[2].ParameterType;

            Type pair0 = typeof(Tuple<,>).MakeGenericType(type0, typeof(int));
            Type pair1 = typeof(Tuple<,>).MakeGenericType(type1, typeof(int));

            Assert.IsTrue(Util.AreTypesCompatible(pair0, pair1));

            Type pair2 = typeof(Tuple<,>).MakeGenericType(type0, type1);
            Type pair3 = typeof(Tuple<,>).MakeGenericType(typeof(float), typeof(int));

            Assert.IsTrue(Util.AreTypesCompatible(pair2, pair3));

            // A generic parameter matches even an IArray built over another generic parameter.
            Type pair4 = typeof(Tuple<,>).MakeGenericType(typeof(IArray<>).MakeGenericType(type0), typeof(int));
            Assert.IsTrue(Util.AreTypesCompatible(pair4, pair1));

            Type typeArr = typeof(IArray<>).MakeGenericType(type0);
            Assert.IsTrue(Util.AreTypesCompatible(typeArr, type1));

            // IArray<int> is compatible with the open parameter U but not with plain int, so
            // arrays and scalars are still told apart.
            Type typeArrInt = typeof(IArray<Int32>);
            Assert.IsTrue(Util.AreTypesCompatible(typeArrInt, type1));
            Assert.IsTrue(!Util.AreTypesCompatible(typeArrInt, typeof(int)));

            Assert.IsTrue(Util.AreTypesCompatible(typeArr, typeArr));

            Type typeArr2 = typeof(IArray<>).MakeGenericType(type1);
            Assert.IsTrue(Util.AreTypesCompatible(typeArr, typeArr2));

            return;
        }
    }
}
