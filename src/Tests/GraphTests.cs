/*
 * Runs the graph engine end to end under NUnit. Node trees built with the Node, Input, Fxn,
 * Constant and Compound helpers are type-resolved, compiled, run and compared with expected
 * values. Several tests use names created earlier in the same method: the Inc compound is reused
 * by later compounds, and the ZipToTupleTest compound is reused by the next generic-inference
 * block, so those blocks must keep their order. Other tests register the nested TestOps and
 * TestOps2 classes into the global context before looking up their operators by identifier. The
 * rest cover constant parsing, string and file operators, caching per instance state, free-node
 * gathering, XML round trips of identifiers and display names, and the deprecated flag.
 */
using NUnit.Framework;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using ViperEngine.Util;
using Microsoft.Xna.Framework;
using System.Reflection;
using Autodesk.Sequences;
using static ViperEngine.ViperPrimitiveOps;
using System.Xml.Linq;
using ViperEngine.Serialization;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;

namespace ViperEngine.Tests
{
    /// <summary>
    /// Fixture built on ViperTestFramework. The nested TestOps and TestOps2 classes hold static
    /// methods that individual tests register as operators at run time.
    /// </summary>
    [TestFixture]
    public class GraphTests : ViperTestFramework
    {
        /// <summary>
        /// Round-trips a compound through disk. It is saved into a shared temp subfolder, loaded
        /// back and required to equal the original. The lambda built from its graph is then
        /// rendered as text and written beside it, named after the identifier plus .txt, replacing
        /// any earlier file of that name.
        /// </summary>
        public void TestSerialize(ViperCompound c)
        {
            var tempFolder = Path.Combine(Path.GetTempPath(), "ViperTestCompounds");
            if (!Directory.Exists(tempFolder))
                Directory.CreateDirectory(tempFolder);

            // CompoundSaveToFolder returns the path of the saved file, which CompoundLoad takes
            // directly.
            var tempFile = CompoundSaveToFolder(c, tempFolder);
            var c2 = CompoundLoad(tempFile);
            Assert.AreEqual(c, c2);

            // The expression is built from c.Graph, the compound passed in, not from the reloaded
            // copy c2, so the text reflects the in-memory graph.
            var lambdaStr = ViperEngine.Util.Util.ExprToString(ViperCompiler.BuildLambda(c.Graph));

            File.WriteAllText(Path.Combine(tempFolder, c.Identifier + ".txt"), lambdaStr);
        }

        [Test]
        public void TestFunction()
        {
            // With no inputs wired, each of Add's two operand slots becomes an argument of the
            // root node's function. The graph is processed before that function is requested.
            var graph = new ViperGraph(Node("Add"));
            graph.ProcessGraphTransformations();
            ViperFunction f = graph.RootNode.ComputeOrGetFunction();
            // for the Add operator, we expect 2 input params
            Assert.AreEqual(2, f.Arguments.Length);
        }

        /// <summary>
        /// Counts the generic parameters that GetGenericParameters reports for the method; the Inc
        /// case below expects 0 for a method whose IsGenericMethod is false.
        /// </summary>
        public static int NumGenericArgs(MethodInfo mi)
        {
            return mi.GetGenericParameters().Count();
        }

        [Test]
        public void CompoundGenericTypeInference()
        {
            {
                // Both inputs are typed any and reach the same comparison and the same If. The
                // compound's method is expected to have exactly one generic parameter, with both
                // parameters sharing its type name.
                var a = Input("any", "a");
                var b = Input("any", "b");
                var lt = Node("LessThanOrEqual", a, b);
                var ite = Node("If", lt, a, b);
                var lg = Compound("LesserTest", ite);
                var mi = lg.MethodInfo;
                Assert.AreEqual(1, NumGenericArgs(mi));
                Assert.AreEqual(2, mi.GetParameters().Length);
                var firstParam = mi.GetParameters()[0];
                var secondParam = mi.GetParameters()[1];
                Assert.AreEqual(firstParam.ParameterType.Name, secondParam.ParameterType.Name);
            }

            {
                // A concrete Int32 input fixes the type, so Inc's method must be non-generic and
                // its first parameter must be Int32.
                var add = Node("Add", Input("Int32", "x"), Node("One"));
                var inc = Compound("Inc", add);
                var mi = inc.MethodInfo;
                var firstParam = mi.GetParameters()[0];
                Assert.AreEqual("Int32", firstParam.ParameterType.Name);
                Assert.IsFalse(mi.IsGenericMethod);
                Assert.AreEqual(0, NumGenericArgs(mi));
            }

            {
                // Map with both its array and its function left as any inputs must resolve to a
                // method with two generic parameters.
                var map = Node("Map", Input("any", "array"), Input("any", "fxn"));
                var graph = new ViperGraph(map);
                graph.ProcessGraphTransformations();
                var gtr = new ViperGraphTypeResolver(graph);
                gtr.OutputDiagnostics();
                var mi = gtr.GraphMethodInfo;
                Assert.AreEqual(2, NumGenericArgs(mi));
            }

            {
                // Flatten feeds Map here, while Map's array input is typed array and its function
                // input is typed function1; two generic parameters must remain.
                var flatten = Node("Map", Node("Flatten", Input("array", "xs")), Input("function1", "f"));
                var graph = new ViperGraph(flatten);
                graph.ProcessGraphTransformations();
                var gtr = new ViperGraphTypeResolver(graph);
                gtr.OutputDiagnostics();
                var mi = gtr.GraphMethodInfo;
                Assert.AreEqual(2, NumGenericArgs(mi));
            }

            {
                // Order reversed so that Flatten consumes Map's result; the count of generic
                // parameters stays at two.
                var flatten = Node("Flatten", Node("Map", Input("array", "xs"), Input("function1", "f")));
                var graph = new ViperGraph(flatten);
                graph.ProcessGraphTransformations();
                var gtr = new ViperGraphTypeResolver(graph);
                gtr.OutputDiagnostics();
                var mi = gtr.GraphMethodInfo;
                Assert.AreEqual(2, NumGenericArgs(mi));
            }

            {
                // Combine joins xs and ys through the Pair function. The graph of the
                // ZipToTupleTest compound is resolved directly, without a separate processing
                // call, and yields two generic parameters.
                var zipTuple = Compound("ZipToTupleTest",
                                        Node("Combine", Input("any", "xs"), Input("any", "ys"),
                                             Fxn("Pair")));
                var gtr = new ViperGraphTypeResolver(zipTuple.Graph);
                gtr.OutputDiagnostics();
                var mi = gtr.GraphMethodInfo;
                Assert.AreEqual(2, NumGenericArgs(mi));
            }

            {
                // The one node zn feeds both sequence inputs of ZipToTupleTest, directly and
                // through Indices, so only one generic parameter is expected. This block relies on
                // the ZipToTupleTest compound created in the block above.
                var zn = Input("any", "zs");
                var zipTuple = new ViperGraph(Node("ZipToTupleTest", zn, Node("Indices", zn)));
                zipTuple.ProcessGraphTransformations();
                var gtr = new ViperGraphTypeResolver(zipTuple);
                gtr.OutputDiagnostics();
                var mi = gtr.GraphMethodInfo;
                Assert.AreEqual(1, NumGenericArgs(mi));
            }

            {
                // At is bound to the values array and mapped over indices; the resolved method
                // must have a single generic parameter.
                var mapAt = new ViperGraph(Node("Map", Input("array", "indices"),
                                                        Fxn("At", Input("array", "values"))));
                mapAt.ProcessGraphTransformations();
                var gtr = new ViperGraphTypeResolver(mapAt);
                gtr.OutputDiagnostics();
                var mi = gtr.GraphMethodInfo;
                Assert.AreEqual(1, NumGenericArgs(mi));
            }

            {
                // Pair is bound to an any input x and mapped over xs, which leaves two generic
                // parameters.
                var mapPlus = new ViperGraph( Node("Map",
                                                   Input("array", "xs"),
                                                   Fxn("Pair", Input("any", "x"))));
                mapPlus.ProcessGraphTransformations();
                var gtr = new ViperGraphTypeResolver(mapPlus);
                gtr.OutputDiagnostics();
                var mi = gtr.GraphMethodInfo;
                Assert.AreEqual(2, NumGenericArgs(mi));
            }

        }
        [Test]
        public void TestCompounds()
        {
            // TestCompound takes the expected result first and the arguments after it, so Inc(1)
            // must give 2. Inc is referred to by name in IncTwice, OneToTenA and OneToTenB below.
            var inc = Compound("Inc", Node("Add", Input("Int32", "x"), Node("One")));
            TestCompound<int>(inc, 2, 1);

            // Inc applied twice: 1 + 1 + 1 = 3.
            var inc2 = Compound("IncTwice", Node("Inc", Node("Inc", Input("Int32", "x"))));
            TestCompound<int>(inc2, 3, 1);

            // Fxn("Add", 1) binds one operand, so mapping it over 0 to 9 gives 1 to 10, the same
            // as Enumerable.Range(1, 10).
            var onetoten = Compound("OneToTen",
                                    Node("Map",
                                         Node("Range", 10), // [0-9]
                                         Fxn("Add", 1))); // --> [1-10]
            TestCompound<int>(onetoten, Enumerable.Range(1, 10));

            // using map "add 1"
            var onetoten2 = Compound("OneToTenA",
                                     Node("Map",
                                          Node("Range", 10), // [0-9]
                                          Fxn("Inc"))); // --> [1-10]
            // Same result as OneToTen, reached through the named Inc compound instead of a bound
            // Add.
            TestCompound<int>(onetoten2, Enumerable.Range(1, 10));

            // using map "inc (inc)"
            var onetoten3 = Compound("OneToTenB",
                                     Node("Map",
                                          Node("Range", 10), // [0-9]
                                          Fxn("Inc", Node("Inc")))); // --> [2-11]
            // Fxn("Inc", Node("Inc")) composes Inc with Inc, so each element gains 2 and the
            // result equals Enumerable.Range(2, 10).
            TestCompound<int>(onetoten3, Enumerable.Range(2, 10));

            // using custom map
            // graph must be small enough to be inlined by compiler, so graph must remain generically typed
            var custommap = Compound("CustomMap",
                                     Node("Map",
                                          Input("any", "array"),
                                          Input("any", "fxn")));

            // try it:
            var onetoten4 = Compound("OneToTenC",
                                     Node("CustomMap",
                                          Node("Range", 10), // [0-9]
                                          Fxn("Inc"))); // --> [1-10]
            // OneToTenC calls CustomMap by name, so the CustomMap compound must be created before
            // this one.
            TestCompound<int>(onetoten4, Enumerable.Range(1, 10));

            // add input twice
            var input = Input("Int32", "a");
            // One input node is wired into both Add slots, so the compound has a single parameter
            // a, and 3 gives 3 + 3 = 6.
            var doub = Compound("Double", Node("Add", input, input));
            TestCompound<int>(doub, 6, 3);

            // square
            var cFortyTwo = Node("Add", 20, 22);
            // cFortyTwo feeds both Multiply slots, giving (20 + 22) * (20 + 22) = 1764; the
            // compound takes no arguments.
            var squareFortyTwo = Compound("Square42", Node("Multiply", cFortyTwo, cFortyTwo));
            TestCompound<int>(squareFortyTwo, 42 * 42);

            var tmp = Node("Add", 1, 3);
            var mul4 = Fxn("Multiply", tmp); // --> [0, 1, 2, ... 9] ==> [0, 4, 8, ... 36]
            var testLambda = Compound("TestLambda", Node("Map", Node("Range", 10), mul4));
            // The expected sequence is derived the same way, 4 * x over 0 to 9, so any change to
            // the bound Add operands must be mirrored here.
            TestCompound<int>(testLambda, Enumerable.Range(0, 10).Select(x => x * 4));
        }
        [Test]
        public void TestStaticCaching()
        {
            // CreateStaticCache is given only the One function, and CachedValue reads it with 0 as
            // the second input. Three calls on the same instance state must all return 1.
            var def = CompileNode(Node("CachedValue",
                                       Node("ForceUpdateCache",
                                             Node("CreateStaticCache", // 1 --> "CachedValue"
                                                  Fxn("One"))),
                                       0));

            // DynamicInvoke takes the object[] as its whole argument list, so the compiled
            // delegate receives one argument, the InstanceState.
            var inst = new List<object>() { new InstanceState() }.ToArray();;
            Assert.AreEqual(1, def.DynamicInvoke(inst));
            Assert.AreEqual(1, def.DynamicInvoke(inst));
            Assert.AreEqual(1, def.DynamicInvoke(inst));
        }
        [Test]
        public void TestDynamicCaching()
        {
            // Three calls on the same instance state must return 1, 2 and 3 in turn, so the cache
            // created here advances on each call and keeps its value between calls.
            var def = CompileNode(Node("CachedValue",
                                       Node("ForceUpdateCache",
                                             Node("CreateCache", // iterates 1, 2, 3 each time
                                                  Fxn("One"),
                                                  Fxn("Add", 1),
                                                  2)),
                                       0));

            var instances = new InstanceState[] { new InstanceState() };
            // Array covariance lets the InstanceState array pass as object[]. DynamicInvoke then
            // spreads its single element into the only argument.
            object[] inst = instances;
            Assert.AreEqual(1, def.DynamicInvoke(inst));
            Assert.AreEqual(2, def.DynamicInvoke(inst));
            Assert.AreEqual(3, def.DynamicInvoke(inst));
        }
        [Test]
        public void TestStrings()
        {
            // TestNode takes the node first and the expected value second; "Hello" has 5
            // characters whether measured as a string or counted as a char array.
            TestNode<int>(Node("StringLength", "Hello"), 5);
            TestNode<int>(Node("Count", Node("ToChars", "Hello")), 5);

            // ToChars yields the character codes as ints, so the expected array is "Hello"
            // converted character by character to int.
            TestNode<int>(Node("ToChars", "Hello"), ("Hello".ToCharArray()).Select(c => (int)c).ToArray());
            // Every "l" is replaced, not just the first.
            TestNode<string>(Node("ReplaceString", "Hello", "l", "b"), "Hebbo");
            TestNode<string>(Node("FromChars", Node("ToChars", "Hello")), "Hello");
            TestNode<string>(Node("ToUpper", "Hello"), "HELLO");
            TestNode<string>(Node("ToLower", "Hello"), "hello");
            // IndexOfString is zero-based: "lo" starts at index 3 of "Hello".
            TestNode<int>(Node("IndexOfString", "Hello", "lo"), 3);
            // Arguments are start 1 and length 2, which gives "el".
            TestNode<string>(Node("Substring", "Hello", 1, 2), "el");
            TestNode<string>(Node("Trim", " Hello "), "Hello");
            TestNode<int>(Node("ParseInt", "42"), 42);
            TestNode<float>(Node("ParseFloat", "3.14"), (float)3.14);
            TestNode<bool>(Node("ParseBoolean", "true"), true);
            TestNode<bool>(Node("ParseBoolean", "false"), false);
            // The TryParse variants return the parsed value when the text parses and the second
            // argument otherwise, as the "garbage" cases below require.
            TestNode<int>(Node("TryParseInt", "42", 1), 42);
            TestNode<float>(Node("TryParseFloat", "3.14", (float)1.0), (float)3.14);
            TestNode<bool>(Node("TryParseBoolean", "true", false), true);
            TestNode<bool>(Node("TryParseBoolean", "false", true), false);
            TestNode<int>(Node("TryParseInt", "garbage", 1), 1);
            TestNode<float>(Node("TryParseFloat", "garbage", (float)1.0), (float)1.0);
            TestNode<bool>(Node("TryParseBoolean", "garbage", false), false);
            // The first argument is the set of separator characters; comma, colon and semicolon
            // each split "A;B,C:D", giving four parts.
            TestNode<string>(Node("Split", ",:;", "A;B,C:D"), new string[] { "A", "B", "C", "D" });

            // GetTempFileName creates an empty file, which is filled before the file-reading
            // operators open it.
            string tempFile = Path.GetTempFileName();

            // Three CRLF-separated rows of three comma-separated values, so both the line count
            // and the CSV row count below must be 3.
            string test2DArr = "1.0,2.0,3.0\r\n4.0,5.0,6.0\r\n7.0,8.0,9.0";

            // The pattern matches words that start with H or y after a word boundary, so "How" and
            // "you" match and "are" does not.
            TestNode<string>(Node("RegexMatches", "How are you?", Node("Regex", "\\b[Hy]\\w+")), new string[] { "How", "you" });
            // Splitting on word boundaries keeps the text between words, and the boundary at the
            // very start produces a leading empty string.
            TestNode<string>(Node("RegexSplit", "How are you?", Node("Regex", "\\b")), new string[] { "", "How", " ", "are", " ", "you", "?" });

            // Must run before the three reads below, which all open tempFile.
            File.WriteAllText(tempFile, test2DArr);

            TestNode<string>(Node("ReadAllText", tempFile), test2DArr);
            TestNode<int>(Node("Count", Node("ReadAllLines", tempFile)), 3);
            TestNode<int>(Node("Count", Node("ReadCSVData", tempFile, ",")), 3);
        }

        /// <summary>
        /// Passes when failureTestCase throws or returns false: a false result throws, and that
        /// exception lands in the same catch as any other. Only a true result without an exception
        /// reaches the assertion, which fails with msg.
        /// </summary>
        void CheckFails(Func<bool> failureTestCase, string msg)
        {
            try
            {
                if (!failureTestCase())
                {
                    throw new Exception();
                }
            }
            catch (Exception)
            {
                // success, expecting some sort of error
                return;
            }

            // we didn't get an exception, that's a failure.
            Assert.That(false, msg);
        }

        [Test]
        public void TestConstantParsingVectors()
        {
            // Bracketed lists of three or four numbers parse to Vector3 or Vector4, whether
            // written as integers, decimals or a mix.
            TestNode(ViperConstant.Parse("[1,2,3]"), new Vector3(1.0f, 2.0f, 3.0f));
            TestNode(ViperConstant.Parse("[1,2,3,4]"), new Vector4(1.0f, 2.0f, 3.0f, 4.0f));

            TestNode(ViperConstant.Parse("[1.0,2.0,3.0]"), new Vector3(1.0f, 2.0f, 3.0f));
            TestNode(ViperConstant.Parse("[1.0,2.0,3.0,4.0]"), new Vector4(1.0f, 2.0f, 3.0f, 4.0f));

            TestNode(ViperConstant.Parse("[1.0,2,3.0]"), new Vector3(1.0f, 2.0f, 3.0f));
            TestNode(ViperConstant.Parse("[1.0,2,3.0,4]"), new Vector4(1.0f, 2.0f, 3.0f, 4.0f));

            // Each malformed or wrong-length text must either make Parse throw or give a constant
            // whose raw value type is string. Any other type returns true and fails the check. The
            // cases cover empty slots, missing brackets, five elements, empty brackets and
            // letters.
            CheckFails(() => ViperConstant.Parse("[1,2,,]").ValueTypeRawOperator.FullName != typeof(string).FullName, "TestVectorConstantParsing #1 failed");
            CheckFails(() => ViperConstant.Parse("[1,2,]").ValueTypeRawOperator.FullName != typeof(string).FullName, "TestVectorConstantParsing #2 failed");
            CheckFails(() => ViperConstant.Parse("[1,2,3").ValueTypeRawOperator.FullName != typeof(string).FullName, "TestVectorConstantParsing #3 failed");
            CheckFails(() => ViperConstant.Parse("1,2,3]").ValueTypeRawOperator.FullName != typeof(string).FullName, "TestVectorConstantParsing #4 failed");
            CheckFails(() => ViperConstant.Parse("1,2,3").ValueTypeRawOperator.FullName != typeof(string).FullName, "TestVectorConstantParsing #5 failed");
            CheckFails(() => ViperConstant.Parse("[1,2,3,4,5]").ValueTypeRawOperator.FullName != typeof(string).FullName, "TestVectorConstantParsing #6 failed");
            CheckFails(() => ViperConstant.Parse("[]").ValueTypeRawOperator.FullName != typeof(string).FullName, "TestVectorConstantParsing #7 failed");
            CheckFails(() => ViperConstant.Parse("[,,]").ValueTypeRawOperator.FullName != typeof(string).FullName, "TestVectorConstantParsing #8 failed");
            CheckFails(() => ViperConstant.Parse("[a,b,c]").ValueTypeRawOperator.FullName != typeof(string).FullName, "TestVectorConstantParsing #9 failed");
        }

        [Test]
        public void TestConstantParsingFloatArrays()
        {
            // Compares counts first, then elements with an absolute tolerance of 0.0001, because
            // parsed floats are checked against float literals.
            Func<IArray<float>, IArray<float>, bool> floatArraysMatch = (a, b) =>
                                                                        {
                                                                            if (a.Count != b.Count)
                                                                                return false;

                                                                            for (int i = 0; i < b.Count; ++i)
                                                                            {
                                                                                if (Math.Abs(a[i] - b[i]) > 0.0001)
                                                                                    return false;
                                                                            }

                                                                            return true;
                                                                        };

            // Braces produce a float array; "{}" gives the empty array.
            TestNode<IArray<float>>(ViperConstant.Parse("{}"), ImmutableArray.Create<float>(), floatArraysMatch);

            TestNode<IArray<float>>(ViperConstant.Parse("{1}"), ImmutableArray.Create<float>(1), floatArraysMatch);

            TestNode<IArray<float>>(ViperConstant.Parse("{1,2,3,4,5}"), ImmutableArray.Create<float>(1, 2, 3, 4, 5), floatArraysMatch);

            TestNode<IArray<float>>(ViperConstant.Parse("{1.0}"), ImmutableArray.Create<float>(1), floatArraysMatch);
            // Shortened forms such as "1." and ".0" must be accepted as 1 and 0.
            TestNode<IArray<float>>(ViperConstant.Parse("{1.}"), ImmutableArray.Create<float>(1), floatArraysMatch);
            TestNode<IArray<float>>(ViperConstant.Parse("{.0, 2, 3.0}"), ImmutableArray.Create<float>(0, 2, 3), floatArraysMatch);
            TestNode<IArray<float>>(ViperConstant.Parse("{1, 2.0, 3.00000}"), ImmutableArray.Create<float>(1, 2, 3), floatArraysMatch);
            // Long runs of leading and trailing zeros must not matter; these inputs parse to 0 and
            // 100.
            TestNode<IArray<float>>(ViperConstant.Parse("{00000000000000000000000000000000000000000.0000000000000000000}"), 
                                    ImmutableArray.Create<float>(0), 
                                    floatArraysMatch);
            TestNode<IArray<float>>(ViperConstant.Parse("{00000000000000000000000000000000000000100.0000000000000000000}"), 
                                    ImmutableArray.Create<float>(100), 
                                    floatArraysMatch);



            // Here the check is reversed: Parse must throw or give any type other than
            // IArray<float>. The cases cover empty slots, unbalanced braces, text before or after
            // the braces, "{,}" and letters.
            CheckFails(() => ViperConstant.Parse("{1,2,,}").ValueTypeRawOperator.FullName == typeof(IArray<float>).FullName, "TestFloatArrayConstantParsing #1 failed");
            CheckFails(() => ViperConstant.Parse("{1,2,}").ValueTypeRawOperator.FullName == typeof(IArray<float>).FullName, "TestFloatArrayConstantParsing #2 failed");
            CheckFails(() => ViperConstant.Parse("{1,2,3").ValueTypeRawOperator.FullName == typeof(IArray<float>).FullName, "TestFloatArrayConstantParsing #3 failed");
            CheckFails(() => ViperConstant.Parse("1,2,3}").ValueTypeRawOperator.FullName == typeof(IArray<float>).FullName, "TestFloatArrayConstantParsing #4 failed");
            CheckFails(() => ViperConstant.Parse("{1,2,3,4,5}1").ValueTypeRawOperator.FullName == typeof(IArray<float>).FullName, "TestFloatArrayConstantParsing #5 failed");
            CheckFails(() => ViperConstant.Parse("1{1,2,3,4,5}").ValueTypeRawOperator.FullName == typeof(IArray<float>).FullName, "TestFloatArrayConstantParsing #6 failed");
            CheckFails(() => ViperConstant.Parse("{,}").ValueTypeRawOperator.FullName == typeof(IArray<float>).FullName, "TestFloatArrayConstantParsing #7 failed");
            CheckFails(() => ViperConstant.Parse("{a,b,c}").ValueTypeRawOperator.FullName == typeof(IArray<float>).FullName, "TestFloatArrayConstantParsing #8 failed");
        }

        [Test]
        public void IfInputIsAFunctionArgTests()
        {
            {
                // The If function's middle input is unwired and becomes the function's argument.
                // Its condition is the constant false, so every element of the array maps to the
                // else value 0.0.
                ViperNode c1 = Constant("{1,2,3}");
                ViperTestFramework.Function if1 = Fxn("If", Constant("false"), (ViperNode)null, Constant("0.0"));
                ViperNode map1     = Node("Map", c1, if1);
                // Expected result: exactly three elements, each within 0.0001 of zero.
                Func<IArray<float>, bool> expected1 = (a) =>
                {
                    if (a.Count != 3)
                        return false;

                    if (Math.Abs(a[0] - 0.0f) > 0.0001 ||
                        Math.Abs(a[1] - 0.0f) > 0.0001 ||
                        Math.Abs(a[2] - 0.0f) > 0.0001)
                        return false;

                    return true;
                };
                TestNode<IArray<float>>(map1, expected1);
            }

            {
                // Same test as above, but just to be sure our test mechinary was correctly copying the ViperFunction and not using the one stored in the node
                ViperNode c1 = Constant("{1,2,3}");
                // Freshly built nodes, identical to the block above.
                ViperTestFramework.Function if1 = Fxn("If", Constant("false"), (ViperNode)null, Constant("0.0"));
                ViperNode map1     = Node("Map", c1, if1);
                Func<IArray<float>, bool> expected1 = (a) =>
                {
                    if (a.Count != 3)
                        return false;

                    if (Math.Abs(a[0] - 0.0f) > 0.0001 ||
                        Math.Abs(a[1] - 0.0f) > 0.0001 ||
                        Math.Abs(a[2] - 0.0f) > 0.0001)
                        return false;

                    return true;
                };
                TestNode<IArray<float>>(map1, expected1);
            }
        }

        [Test]
        public void CompoundConstructionTests()
        {
            {
                // Unit wraps the Int32 input into a one-element sequence, so input 1 gives [1],
                // written as Enumerable.Range(1, 1). The compound ending in an explicit Output:
                // compound node must give the same result as the one whose root is Unit.
                var compoundGraph = Compound("unitAsCompound1",
                                             Node("Output: compound", Node("Unit", Input("Int32", "int1"))));
                var compoundUnit = Compound("unitAsCompound2", Node("Unit", Input("Int32", "int1")));
                
                TestCompound<int>(compoundGraph, Enumerable.Range(1, 1), 1);
                TestCompound<int>(compoundUnit, Enumerable.Range(1, 1), 1);
            }
        }

        [Test]
        public void IdentityGraphTests()
        {
            {
                // A compound whose root is the input itself returns its argument unchanged. Each
                // type is tried with and without an explicit Output: compound node, reusing the
                // same identifier for both.
                var compoundGraph = Compound("IdentityGraphTests1", Input("Int32", "x"));
                TestCompound<int>(compoundGraph, 1, 1);

                compoundGraph = Compound("IdentityGraphTests1", Node("Output: compound", Input("Int32", "x")));
                TestCompound<int>(compoundGraph, 1, 1);
            }

            {
                // Single is the .NET name of float; the other blocks repeat the check for String
                // and Boolean.
                var compoundGraph = Compound("IdentityGraphTests2", Input("Single", "x"));
                TestCompound<float>(compoundGraph, 1f, 1f);

                compoundGraph = Compound("IdentityGraphTests2", Node("Output: compound", Input("Single", "x")));
                TestCompound<float>(compoundGraph, 1f, 1f);
            }

            {
                var compoundGraph = Compound("IdentityGraphTests3", Input("String", "x"));
                TestCompound<string>(compoundGraph, "Yay tests!", "Yay tests!");

                compoundGraph = Compound("IdentityGraphTests3", Node("Output: compound", Input("String", "x")));
                TestCompound<string>(compoundGraph, "Yay tests!", "Yay tests!");
            }

            {
                var compoundGraph = Compound("IdentityGraphTests4", Input("Boolean", "x"));
                TestCompound<bool>(compoundGraph, false, false);

                compoundGraph = Compound("IdentityGraphTests4", Node("Output: compound", Input("Boolean", "x")));
                TestCompound<bool>(compoundGraph, false, false);
            }
        }

        /// <summary>
        /// Category for the nested test operator class. The method name contains underscores, so
        /// its display name can differ from its identifier.
        /// </summary>
        [Category("Test Operators")]
        public class TestOps
        {
            /// <summary>
            /// Identity op that returns its argument as given.
            /// </summary>
            [Description("Test op for having a different identifier than operator display name")]
            static public int Op_Display_Test(int a)
            {
                return a;
            }
        };

        [Test]
        public void OperatorIdentifierTests()
        {
            // Registers the static methods of TestOps with the engine so that the lookup by
            // identifier below finds Op_Display_Test.
            ViperOp.RegisterStaticMethods(typeof(GraphTests.TestOps));

            string expectedIdentifier = "Op_Display_Test";
            // Underscores in the identifier become spaces in the display name.
            string expectedDisplayName = "Op Display Test";

            // The op is fetched by identifier, then both its identifier and its display name are
            // compared.
            ViperOp op = ViperContext.GlobalContext.GetOp(expectedIdentifier);
            Assert.IsTrue(op.Identifier == expectedIdentifier, "Operator identifier was incorrect, expected:" + expectedIdentifier + " but got:" + op.Identifier);
            Assert.IsTrue(op.DisplayName == expectedDisplayName, "Operator display name was incorrect, expected:" + expectedDisplayName + " but got:" + op.DisplayName);
        }

        [Test]
        public void TestGraphNameAndDisplayNameFromXml()
        {
            // Every file written by this test goes into one fixed subfolder of the temp path;
            // CreateDirectory does nothing when the folder already exists.
            string tempFolder = Path.Combine(Path.GetTempPath(), "MCG_TestGraphNameAndDisplayNameFromXml");

            // make sure our output directory exists
            Directory.CreateDirectory(tempFolder);

            string testFilename = "testGraphXML_WithName";
            // File names are a base name plus the tool file extension. That base name is what the
            // loader must fall back to when the identifier element is missing.
            string tempGraphFile = Path.Combine(tempFolder, testFilename + ViperFileExtensions.Instance.ToolFileExt);

            // save a graph as xml
            ViperNode n = Node("Output: compound", Constant("10"));
            // The output node serves both as the root and as the only entry in the outputs array.
            ViperGraph vg = new ViperGraph(n, new ViperNode[] { n },
                                           identifier: "AAAAAAHAHAHAHAHAAA!!!!!!",
                                           identifierGuid: new Guid());
            ViperGraphToXElement(vg).Save(tempGraphFile);

            {
                // load it into a gom
                var gomFromXml = new GraphObjectModel();
                // Each load goes through a GraphObjectModel, and GetErrorCount must be zero before
                // GomToViperGraph builds the graph whose identifier is compared.
                GomSerialization.LoadGraphObjectModelFromXElement(gomFromXml, new GraphXML(tempGraphFile), ViperContext.GlobalContext);
                Assert.IsTrue(gomFromXml.GetErrorCount() == 0);

                // check that the identifiers of the graph match
                Assert.IsTrue((gomFromXml.GomToViperGraph(ViperContext.GlobalContext).Identifier == vg.Identifier));
            }

            {
                // build the element for the graph
                XElement rootElement = ViperGraphToXElement(vg);

                // get the meta_info element
                XElement meta_info = rootElement.Element("meta_info");
                // The identifier is stored under meta_info/identifier, so both elements must be
                // present before removal.
                Assert.IsTrue(meta_info != null);

                // remove the identifier element from the meta_info
                XElement ident = meta_info.Element("identifier");
                Assert.IsTrue(ident != null);
                ident.Remove();

                testFilename = "testGraphXML_NoName";
                tempGraphFile = Path.Combine(tempFolder, testFilename + ViperFileExtensions.Instance.ToolFileExt);

                // save the xml
                rootElement.Save(tempGraphFile);

                // load it into a gom
                var gomFromXml = new GraphObjectModel();
                GomSerialization.LoadGraphObjectModelFromXElement(gomFromXml, new GraphXML(tempGraphFile), ViperContext.GlobalContext);
                Assert.IsTrue(gomFromXml.GetErrorCount() == 0);

                // confirm that the graph has the same identifier as the filename
                ViperGraph viperGraph = gomFromXml.GomToViperGraph(ViperContext.GlobalContext);
                // With no identifier element, the name comes from the file name without its
                // extension, which is testFilename.
                Assert.IsTrue(viperGraph.Identifier == testFilename);

                // save back out the graph
                tempGraphFile = Path.Combine(tempFolder, "testGraphXML_UsedToHaveNoName");
                // Saved under a different file name. The reload below must still report
                // testFilename, so the name derived from the first file was written into this one
                // rather than taken from the new file name.
                tempGraphFile = tempGraphFile + ViperFileExtensions.Instance.ToolFileExt;
                ViperEngine.Util.ViperTestFramework.SaveViperGraph(viperGraph, tempGraphFile);

                // now ensure that our loaded graphs name is the same
                var gomFromXml2 = new GraphObjectModel();
                GomSerialization.LoadGraphObjectModelFromXElement(gomFromXml2, new GraphXML(tempGraphFile), ViperContext.GlobalContext);
                Assert.IsTrue(gomFromXml2.GetErrorCount() == 0);
                Assert.IsTrue((gomFromXml2.GomToViperGraph(ViperContext.GlobalContext).Identifier == testFilename));
            }

            {
                // test a compound
                ViperNode outputNode = Node("Output: compound", Constant("10"));
                // CompoundSaveToFolder returns the saved file's path, kept in tempOutputFolder.
                // Later that file is overwritten and its name becomes the expected identifier.
                string tempOutputFolder = CompoundSaveToFolder(new ViperCompound(new ViperGraph(outputNode,
                                                                                                new ViperNode[] { outputNode },
                                                                                                identifier: "compound_One",
                                                                                                identifierGuid: new Guid())), tempFolder);

                ViperCompound c = CompoundLoad(tempOutputFolder);
                Assert.IsTrue(c != null);
                Assert.IsTrue(c.Identifier == "compound_One");

                // get the meta_info element
                XElement compoundElement = ViperGraphToXElement(c.Graph);
                XElement meta_info = compoundElement.Element("meta_info");
                Assert.IsTrue(meta_info != null);

                // remove the identifier element from the meta_info
                XElement ident = meta_info.Element("identifier");
                Assert.IsTrue(ident != null);
                // The identifier is removed and the compound file is overwritten, so CompoundLoad
                // must then name the compound after that file.
                ident.Remove();

                // update it on the disk
                compoundElement.Save(tempOutputFolder);

                // get the compound name from the xml file name now
                string expectedName = Path.GetFileNameWithoutExtension(tempOutputFolder);
                Assert.IsTrue(CompoundLoad(tempOutputFolder).Identifier == expectedName);
            }

            testFilename = "testGraphXML_WithDisplayName";
            tempGraphFile = Path.Combine(tempFolder, testFilename + ViperFileExtensions.Instance.ToolFileExt);

            // save a graph as xml
            ViperNode displayNode = Node("Output: compound", Constant("10"));
            // Graph saved with an identifier and no explicit display name; after loading, the
            // display name must equal the identifier.
            ViperGraph displayGraph = new ViperGraph(displayNode, new ViperNode[] { displayNode },
                                                     identifier: "displayNameGraphTest",
                                                     identifierGuid: new Guid());
            ViperGraphToXElement(displayGraph).Save(tempGraphFile);

            {
                // load it into a gom
                var gomFromXml = new GraphObjectModel();
                GomSerialization.LoadGraphObjectModelFromXElement(gomFromXml, new GraphXML(tempGraphFile), ViperContext.GlobalContext);
                Assert.IsTrue(gomFromXml.GetErrorCount() == 0);

                ViperGraph viperGraph = gomFromXml.GomToViperGraph(ViperContext.GlobalContext);

                // check that the identifiers and display names of the graph match
                Assert.IsTrue((viperGraph.Identifier == "displayNameGraphTest"));
                Assert.IsTrue(viperGraph.DisplayName == viperGraph.Identifier);
            }

            {
                // build the element for the graph
                XElement rootElement = ViperGraphToXElement(displayGraph);

                // get the meta_info element
                XElement meta_info = rootElement.Element("meta_info");
                Assert.IsTrue(meta_info != null);

                // remove the display name element from the meta_info
                XElement ident = meta_info.Element("displayName");
                Assert.IsTrue(ident != null);
                // Removing displayName checks that a missing display name also falls back to the
                // identifier.
                ident.Remove();

                testFilename = "testGraphXML_NoDisplayName";
                tempGraphFile = Path.Combine(tempFolder, testFilename + ViperFileExtensions.Instance.ToolFileExt);

                // save the xml
                rootElement.Save(tempGraphFile);

                // load it into a gom
                var gomFromXml = new GraphObjectModel();
                GomSerialization.LoadGraphObjectModelFromXElement(gomFromXml, new GraphXML(tempGraphFile), ViperContext.GlobalContext);
                Assert.IsTrue(gomFromXml.GetErrorCount() == 0);

                // confirm that the graph has the same identifier and display name
                ViperGraph viperGraph = gomFromXml.GomToViperGraph(ViperContext.GlobalContext);
                Assert.IsTrue(viperGraph.Identifier == "displayNameGraphTest");
                Assert.IsTrue(viperGraph.DisplayName == viperGraph.Identifier);

                // make sure the name was coppied from the file stream
                XElement meta_info2 = new GraphXML(tempGraphFile).xElement.Element("meta_info");
                Assert.IsTrue(meta_info2 != null);
                XElement displayName = meta_info2.Element("displayName");
                Assert.IsTrue(displayName != null);
                Assert.IsTrue(displayName.Value == "displayNameGraphTest");
            }

            {
                // test a compound
                ViperNode outputNode = Node("Output: compound", Constant("10"));
                // compound_Two repeats the display-name fallback for compounds: first as saved,
                // then again after displayName is stripped from its file.
                string tempOutputFolder = CompoundSaveToFolder(new ViperCompound(new ViperGraph(outputNode,
                                                                                                new ViperNode[] { outputNode },
                                                                                                identifier: "compound_Two",
                                                                                                identifierGuid: new Guid())), tempFolder);

                // load the compound and make sure its identifier and display names are properly populated
                ViperCompound c = CompoundLoad(tempOutputFolder);
                Assert.IsTrue(c != null);
                Assert.IsTrue(c.Identifier == "compound_Two");
                Assert.IsTrue(c.DisplayName == c.Identifier);

                // get the meta_info element for the graph
                XElement compoundElement = ViperGraphToXElement(c.Graph);
                XElement meta_info = compoundElement.Element("meta_info");
                Assert.IsTrue(meta_info != null);

                // remove the display name element from the meta_info
                XElement displayName = meta_info.Element("displayName");
                Assert.IsTrue(displayName != null);
                displayName.Remove();

                // update it on the disk
                compoundElement.Save(tempOutputFolder);

                // load compound again and make sure the identifier and display name are still correct
                ViperCompound c2 = CompoundLoad(tempOutputFolder);
                Assert.IsTrue(c2.Identifier == "compound_Two");
                Assert.IsTrue(c2.DisplayName == c2.Identifier);
            }
        }

        [Test]
        public void TestCompoundDisplayName()
        {
            string compound_Name = "compound_Test_DisplayName";

            // save and compile a compound
            ViperNode outputNode = Node("Output: compound", Constant("10"));
            // The object initializer sets DisplayName apart from the identifier. After
            // SaveAndCompileCompound, GetOp by that identifier must return this display name.
            SaveAndCompileCompound(new ViperCompound(new ViperGraph(outputNode,
                                                                    new ViperNode[] { outputNode },
                                                                    identifier: compound_Name,
                                                                    identifierGuid: new Guid())) { DisplayName = "123456789" });

            // make sure the opmap lookup work
            Assert.IsTrue(ViperContext.GlobalContext.GetOp(compound_Name).DisplayName == "123456789");

            // ask each operator for a name and category name
            foreach (var op in ViperContext.GlobalContext.GetAllOps().Values)
            {
                // Every operator in the global context must have a non-empty display name and
                // category, including those registered by other tests that ran in the same
                // context.
                Assert.IsTrue(op.DisplayName != "");
                Assert.IsTrue(op.Category != "");
            }
        }

        [Test]
        public void SaveAndCompileCompoundLeavesTheGivenCompoundUnprocessed()
        {
            // With a = 4 the compiled compound returns 4 + 3 = 7; the instance state is passed as
            // the delegate's first argument.
            var cmpd = Compound("SavedAndReloaded_Test", Node("Add", Input("Int32", "a"), 3));
            Assert.AreEqual(7, SaveAndCompileCompound(cmpd).DynamicInvoke(new InstanceState(), 4));
            // After being saved, compiled and run, the compound that was passed in must still
            // report an unprocessed graph.
            Assert.IsFalse(cmpd.Graph.GraphHasBeenProcessed());
        }

        [Test]
        public void TestCompoundsCantOverrideOperators()
        {
            ViperNode intInput = Node("Output: compound", Constant("10"));

            // make a new compound with the same name as add
            var addCompoundGraph = new ViperCompound("Add", intInput);

            // try to register the compound and make sure it fails
            try
            {
                // Add is already a registered operator identifier, so registering a compound under
                // it must throw; a successful call reaches Assert.Fail.
                ViperContext.GlobalContext.RegisterOp(addCompoundGraph);
                Assert.Fail("Was able to load a compound and override an operator");
            }
            catch (AssertionException)
            {
                // Assert.Fail's own exception is passed on, so a registration that succeeds fails
                // the test.
                throw;
            }
            catch (Exception)
            {
                // we expect it to fail, so we do nothing on fail here and pass with exception
            }
        }

        [Test]
        public void TestIsIfConditional()
        {
            {
                // A true condition selects the first branch, and false selects the second.
                var ifop = Node("If", true, 13, 14);
                TestNode<int>(ifop, 13);
            }

            {
                var ifop = Node("If", false, 13, 14);
                TestNode<int>(ifop, 14);
            }

            {
                // ThrowIf with a true condition throws, and ExpectThrow requires that exception.
                ExpectThrow(() => { TestNode<int>(Node("ThrowIf", 42, true, "error"), 42); });
            }

            {
                // The else branch would throw if evaluated, so the result 13 requires that only
                // the selected branch runs.
                var ifop = Node("If",
                                true,
                                13,
                                      Node("ThrowIf", 14, true, "error"));

                TestNode<int>(ifop, 13);
            }

            // the if node can be used as a function primitive
            {
                // Modulo's first input is unwired and becomes the function's argument, so each x
                // from Range 10 maps to 0 when x % 2 is 0 and to 1 otherwise.
                var ifop = Fxn("If", Node("Equal", Node("Modulo", null, 2), 0), 0, 1);
                var onetoten = Node("Range", 10);
                var map3 = Node("Map", onetoten, ifop);
                TestNode<int>(map3, Enumerable.Range(0, 10).Select(x => (x % 2 == 0 ? 0 : 1)));
            }

            // Should be negated with an input unwired..
            {
                // Here the condition itself is unwired and becomes the argument. ArrayOf(true, 10)
                // gives ten trues, so each maps to 1.
                var ifop = Fxn("If", null, 1, 0);
                var onetoten = Node("ArrayOf", true, 10);
                var map3 = Node("Map", onetoten, ifop);
                TestNode<int>(map3, Enumerable.Repeat(1, 10));
            }

        }

        [Test]
        public void TestFreeNodeGathering()
        {
            // The unwired first slot is the only argument, and the constant 10 is reported as the
            // single free node.
            var addNode = Node("Add", null, Constant("10"));
            Assert.IsTrue(addNode.ComputeOrGetFunction().Arguments.Length == 1);
            Assert.IsTrue(addNode.ComputeOrGetFunction().GetFreeNodes().Count == 1);
            Assert.IsTrue(addNode.ComputeOrGetFunction().GetFreeNodes().ToArray()[0].Op.Identifier == "Constant");

            // Sin is bound to a constant, so its function takes no arguments and reports one free
            // node, the Sin node itself.
            var applyNode = Node("Apply1", null, Fxn("Sin", Constant("10")));
            // Wrapping Apply1 in Add with Pi gives a function with one argument, Apply1's unwired
            // slot, and two free nodes, one of them Pi.
            var applyWrapper = Node("Add", Node("Pi"), applyNode);
            ViperFunction func1 = applyWrapper.NodeTree.Where(n => n.Op.Identifier == "Sin").ToArray()[0].ComputeOrGetFunction();
            ViperFunction applyWrapperFxn = applyWrapper.ComputeOrGetFunction();
            Assert.IsTrue(func1.Arguments.Length == 0);
            Assert.IsTrue(func1.GetFreeNodes().Count == 1);
            Assert.IsTrue(func1.GetFreeNodes().Where(n => n.Op.Identifier == "Sin").ToArray().Length == 1);

            Assert.IsTrue(applyWrapperFxn.Arguments.Length == 1);
            Assert.IsTrue(applyWrapperFxn.GetFreeNodes().Count == 2);
            Assert.IsTrue(applyWrapperFxn.GetFreeNodes().Where(n => n.Op.Identifier == "Pi").ToArray().Length == 1);
            // Sin's free nodes are checked again after the wrapper's function has been computed,
            // so computing an outer function must leave the inner result as it was.
            Assert.IsTrue(func1.GetFreeNodes().Where(n => n.Op.Identifier == "Sin").ToArray().Length == 1);
        }


        [Test]
        public void TestFreeNodeGathering2()
        {
            // Two nested Apply1 wrappers around Not, whose input is a pass-through node; the whole
            // function becomes Filter's second input.
            ViperTestFramework.Function funcB = Fxn("Apply1", 
                                       Fxn("Apply1", 
                                           Fxn("Not", 
                                               Node("Pass-through: any"))));

            ViperNode mapOp = Node("Filter", Node("Unit", Constant("false")), funcB);
            ViperCompound graph = Compound("TestFreeNodeGathering2", mapOp);
            mapOp = graph.Graph.RootNode.Inputs[0].Source.Node; // Must re-fetch from the expanded graph.
            // Walks down the expanded graph: Filter's second input is the outer Apply1, its first
            // input is the inner Apply1, and that one's first input is Not.
            ViperNode funcBNode = mapOp.Inputs[1].Source.Node;
            ViperNode funcBNode2 = funcBNode.Inputs[0].Source.Node;
            ViperNode notNode = funcBNode2.Inputs[0].Source.Node;

            ViperFunction fxnB = funcBNode.ComputeOrGetFunction();
            ViperFunction fxnB2 = funcBNode2.ComputeOrGetFunction();
            ViperFunction fxnNot = notNode.ComputeOrGetFunction();

            // Each Apply1 function has one argument, its own node, while Not's single argument is
            // the pass-through node feeding it; none of the three reports a free node.
            Assert.IsTrue(fxnB.Arguments.Length == 1);
            Assert.IsTrue(fxnB.Arguments[0].Node == funcBNode);

            Assert.IsTrue(fxnB2.Arguments.Length == 1);
            Assert.IsTrue(fxnB2.Arguments[0].Node == funcBNode2);

            Assert.IsTrue(fxnNot.Arguments.Length == 1);
            Assert.IsTrue(fxnNot.Arguments[0].Node == notNode.Inputs[0].Source.Node);

            Assert.True(fxnB.GetFreeNodes().Count == 0);
            Assert.IsTrue(fxnB2.GetFreeNodes().Count == 0);
            Assert.IsTrue(fxnNot.GetFreeNodes().Count == 0);


            // Filter over the one-element array made by Unit(false) must return exactly one
            // element, false.
            Func<IArray<bool>, bool> expected1 = (a) =>
            {
                if (a.Count != 1)
                    return false;

                if (a[0] != false)
                    return false;

                return true;
            };

            TestCompound<IArray<bool>>(graph, expected1);
        }

        [Test]
        public void TestFreeNodeGathering3()
        {
            // Registers TwoArraysToVal so that Fxn can find it by name.
            ViperOp.RegisterStaticMethods(typeof(GraphTests.TestOps2));



            // TwoArraysToVal's first slot is unwired and becomes the argument; the second is bound
            // to the float array {1,2,3} through AsFloat.
            ViperTestFramework.Function fxn = Fxn("TwoArraysToVal", 
                                                      null, 
                                                      Node("AsFloat", 
                                                           Constant("{1,2,3}")));

            // Force a single evaluation of TwoArraysToVal, using the Unit() op to convert the first constants 
            // to the input type of TwoArraysToVal. The nodes must resolve to equivalent graphs in the node set.
            ViperNode mapOp = Node("Map", 
                                                     Node("Unit",
                                                          Node("Unit",
                                                               Constant("2.0"))), fxn);
            ViperCompound post = Compound("TestFreeNodeGathering3", mapOp);

            // Read from the unexpanded mapOp: its function must report one free node, the AsFloat
            // node.
            HashSet<ViperNode> param1Args = mapOp.Inputs[1].Source.Node.ComputeOrGetFunction().GetFreeNodes();
            Assert.IsTrue(param1Args.Count == 1);
            Assert.IsTrue(param1Args.Any(n => n.Op.Identifier == "AsFloat"));

            // full expand the compound graph, before checking the free nodes of the map function
            ViperGraph graph = new ViperGraph(post.Graph.RootNode);
            // ExpandCompounds returns the new root, which must be the Map node. After expansion,
            // the one free node reported for the function is identified as Map.
            ViperNode expandedRoot = graph.ExpandCompounds(null, null);

            Assert.IsTrue(expandedRoot.Op.Identifier == "Map");
            HashSet<ViperNode> param1Args2 = expandedRoot.Inputs[1].Source.Node.ComputeOrGetFunction().GetFreeNodes();
            Assert.IsTrue(param1Args2.Count == 1);
            Assert.IsTrue(param1Args2.Any(n => n.Op.Identifier == "Map"));
            
            // The outer Unit makes a single-element array whose element is the array holding 2.0,
            // so Map calls TwoArraysToVal once, and that op returns 10 whatever its inputs.
            Func<IArray<float>, bool> expected1 = (a) =>
            {
                // result of Map should be [10.0]

                if (a.Count != 1)
                    return false;

                if (Math.Abs(a[0] - 10.0f) > 0.0001f)
                    return false;

                return true;
            };

            TestCompound<IArray<float>>(post, expected1);
        }

        [Test]
        public void TestBindOpertors()
        {
            // Bind_All_of_2 and Bind_All_of_3 bind every argument and return a parameterless
            // function. The results are 10 + 5 = 15 and (700 + 50) * 3 = 2250, within 0.00001.
            Assert.AreEqual(ViperPrimitiveFunctionalOps.Bind_All_of_2((x_, y) => x_ + y, 10f, 5f).Invoke(), 15f, 0.00001f);
            Assert.AreEqual(ViperPrimitiveFunctionalOps.Bind_All_of_3((x_, y, z) => (x_ + y) * z, 700f, 50f, 3f).Invoke(), 2250f, 0.00001f);
        }


        [Test]
        public void TestPrimitiveOps()
        {
            // NaN must be recognized both by Single.IsNaN and by MathOps.Is_NaN, while 1 and 0
            // must not be.
            Assert.IsTrue(Single.IsNaN(ConstantOps.NaN()));
            Assert.IsTrue(MathOps.Is_NaN(ConstantOps.NaN()));
            Assert.IsTrue(!MathOps.Is_NaN(1.0f));
            Assert.IsTrue(!MathOps.Is_NaN(0.0f));
        }

        [Category("Test Operators")]
        public class TestOps2
        {
            /// <summary>
            /// Ignores both arrays and always returns 10, the value TestFreeNodeGathering3 expects
            /// from its Map.
            /// </summary>
            [Description("Test op that accepts two arrays and returns a value")]
            static public float TwoArraysToVal(Autodesk.Sequences.IArray<float> a, Autodesk.Sequences.IArray<float> b)
            {
                return 10.0f;
            }
            /// <summary>
            /// Carries the Deprecated attribute and is used inside a compound by the
            /// deprecated-status test.
            /// </summary>
            [Deprecated("Test deprecated operator!")]
            static public int TestOperatorDeprecated()
            {
                return 42;
            }
        };

        [Test(Description = "Tests the deprecated status of compounds")]
        public void TestCompoundDeprecatedStatus()
        {
            // Registration makes TestOperatorDeprecated resolvable by name for the second
            // compound.
            ViperOp.RegisterStaticMethods(typeof(GraphTests.TestOps2));
            var f1 = Compound("deprecatedTestCompound", Node("StringLength", "Hello"));
            
            // first test false condition
            Assert.AreEqual(false, f1.Deprecated);          // check the user-level deprecated member
            Assert.AreEqual(false, f1.IsUserDeprecated());  // check our method for checking deprecated behavior
             
            // set to true now
            f1.Deprecated = true;

            // make sure walking the chain know we are deprecated now
            Assert.AreEqual(true, f1.Deprecated);          
            Assert.AreEqual(true, f1.IsUserDeprecated());  
                        
            {
                // Wrapping an operator that carries the Deprecated attribute must not by itself
                // mark the compound deprecated; only setting the compound's own flag does.
                var f2 = Compound("deprecatedTestCompoundInherited", Node("TestOperatorDeprecated"));

                // This operator is not actually deprecated in the chain
                Assert.AreEqual(false, f2.Deprecated);
                Assert.AreEqual(false, f2.IsUserDeprecated());

                // now set the compound we are testing to walk up the chain
                f2.Deprecated = true;

                // this forces us to walk the inherited chain
                Assert.AreEqual(true, f2.Deprecated);
                Assert.AreEqual(true, f2.IsUserDeprecated());
            }
        }
    }
}
