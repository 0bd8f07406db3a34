/*
 * Defines the kinds of graph node operations (plain method calls, math, inputs, parameters,
 * pass-throughs, empty arrays, the compound output and implicit parameters), each built on ViperOp
 * from a MethodInfo that acts as its type signature. Most of these signature methods are stubs
 * that throw NotIntendedTobeCalledException, so only their parameter and return types matter.
 * Generic variants choose a stub by appending a name to "GetValue_", so that name must match a
 * stub's suffix. Input and parameter ops each supply a PassThroughOp whose type matches their own.
 */
using System;
using System.Reflection;
using Autodesk.Sequences;
using System.Security;


namespace ViperEngine
{
    /// <summary>
    /// The reflected method is used as both the node name and its signature, so a null mi throws
    /// before the base constructor runs.
    /// </summary>
    public class ViperMethodOp : ViperOp
    {
        public ViperMethodOp(System.Reflection.MethodInfo mi)
            : base(mi.Name, mi)
        {
        }
    }

    public class ViperPrimitiveBinaryOp : ViperOp
    {
        public ViperPrimitiveBinaryOp(System.Reflection.MethodInfo mi)
            : base(mi.Name, mi)
        {
            // Differs from ViperMethodOp only in placing the node under the "Math" category.
            Category = "Math";
        }
    }

    // Variadic node: an input node.
    // It type path is Input(TypeName) where the first argument is the name of the argument
    public class ViperInputOp<T> : ViperInputBaseOp
    {
        /// <summary>
        /// This stub exists only so reflection can read its return type T; calling it throws.
        /// </summary>
        static T GetValue() { throw new NotIntendedTobeCalledException(); }
        /// <summary>
        /// Static fields of a generic class exist once per closed type, so
        /// ViperInputOp&lt;double&gt; holds a MethodInfo whose return type is double. NonPublic |
        /// Static is required because GetValue is private static; without those flags GetMethod
        /// returns null.
        /// </summary>
        static readonly MethodInfo _Method = typeof(ViperInputOp<T>).GetMethod("GetValue",
                                BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// The identifier is the runtime type name, so for example double gives "Double".
        /// </summary>
        public ViperInputOp()
            : base("Input", typeof(T).Name, _Method)
        {
        }

        public override System.Type InputType => typeof(T);

        public override ViperPassThroughOp PassThroughOp => new ViperPassThroughOp<T>();
    }

    // Variadic node: an input node for generic input
    // It type path is Input(TypeName) where the first argument is the name of the argument
    public class ViperGenericInputOp : ViperInputBaseOp
    {
        /// <summary>
        /// These stubs keep their type parameters open; the suffix only picks a shape: a single
        /// value, an array, a cache, a tuple or a function.
        /// </summary>
        static T GetValue_any<T>() { throw new NotIntendedTobeCalledException(); }
        static IArray<T> GetValue_array<T>() { throw new NotIntendedTobeCalledException(); }
        static Util.Cache<T> GetValue_cache<T>() { throw new NotIntendedTobeCalledException(); }
        static Tuple<T0, T1> GetValue_tuple2<T0, T1>() { throw new NotIntendedTobeCalledException(); }
        static Tuple<T0, T1, T2> GetValue_tuple3<T0, T1, T2>() { throw new NotIntendedTobeCalledException(); }
        
        static Func<TR> GetValue_function0<TR>() { throw new NotIntendedTobeCalledException(); }
        static Func<T0, TR> GetValue_function1<T0, TR>() { throw new NotIntendedTobeCalledException(); }
        static Func<T0, T1, TR> GetValue_function2<T0, T1, TR>() { throw new NotIntendedTobeCalledException(); }
        static Func<T0, T1, T2, TR> GetValue_function3<T0, T1, T2, TR>() { throw new NotIntendedTobeCalledException(); }

        /// <summary>
        /// The name must be one of any, array, cache, tuple2, tuple3 or function0 to function3; for
        /// example "tuple2" selects GetValue_tuple2. Any other name makes GetMethod return null.
        /// </summary>
        public ViperGenericInputOp(string name)
            : base("Input", name, typeof(ViperGenericInputOp).GetMethod("GetValue_" + name, BindingFlags.NonPublic |
                       BindingFlags.Static))
        {
        }

        public override System.Type InputType => GetReturnType();

        /// <summary>
        /// ViperGenericPassThroughOp has stubs with the same suffixes, each taking and returning
        /// the same shape, so the name yields the matching pass-through.
        /// </summary>
        public override ViperPassThroughOp PassThroughOp => new ViperGenericPassThroughOp(TypeName);
    }

    /// <summary>
    /// A base class for parameters. 
    /// </summary>
    public abstract class ViperParameterBaseOp : ViperInputBaseOp
    {
        public ViperParameterBaseOp(string baseName, string identifierName, MethodInfo signature)
            : base(baseName, identifierName, signature)
        {
            Category = "Parameters";
            // InputType is a virtual property read here, in the base constructor, before any
            // derived constructor body runs, so overrides must not depend on state that a derived
            // constructor sets.
            Description = string.Format("A parameter of a non-compound graph of type {0}. This parameter will appear in the the tool's UI.", Util.Util.TypeStringDisplay(InputType));
        }
    }
    /// <summary>
    /// A base class for array parameters. 
    /// </summary>
    public abstract class ViperArrayParameterBaseOp : ViperParameterBaseOp
    {
        public ViperArrayParameterBaseOp(string baseName, string identifierName, MethodInfo signature)
            : base(baseName, identifierName, signature)
        {
            // The display name is the base name followed by the displayed input type, so array
            // parameters show their element type in the UI.
            DisplayName = baseName + ": " + Util.Util.TypeStringDisplay(InputType);
        }
    }
    /// <summary>
    /// A intrinsic parameter with just a name
    /// </summary>
    public class ViperParameterOp<T> : ViperParameterBaseOp
    {
        static T GetValue() { throw new NotIntendedTobeCalledException(); }
        static readonly MethodInfo _Method = typeof(ViperParameterOp<T>).GetMethod("GetValue",
                                BindingFlags.NonPublic | BindingFlags.Static);

        public ViperParameterOp()
            : base("Parameter", typeof(T).Name, _Method)
        {
        }

        /// <summary>
        /// The name replaces the type name as the identifier, but the value type is still T.
        /// </summary>
        public ViperParameterOp(string name)
            : base("Parameter", name, _Method)
        {
            // Only this constructor sets DisplayName; the parameterless one keeps whatever the
            // base classes assigned.
            DisplayName = "Parameter: " + name;
        }
        public override System.Type InputType => typeof(T);

        public override ViperPassThroughOp PassThroughOp => new ViperPassThroughOp<T>();
    }

    /// <summary>
    /// An intrinsic parameter node for arrays.
    /// </summary>
    public class ViperArrayParameterOp<T> : ViperArrayParameterBaseOp
    {
        static IArray<T> GetValue() { throw new NotIntendedTobeCalledException(); }
        static readonly MethodInfo _Method = typeof(ViperArrayParameterOp<T>).GetMethod("GetValue",
                                BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// For double the identifier becomes "IArray&lt;Double&gt;".
        /// </summary>
        public ViperArrayParameterOp()
            : base("Parameter", "IArray<" + typeof(T).Name + ">", _Method)
        {
        }

        /// <summary>
        /// The name goes inside the brackets, so "Point" gives "IArray&lt;Point&gt;"; the display
        /// name still comes from InputType in the base constructor.
        /// </summary>
        public ViperArrayParameterOp(string name)
            : base("Parameter", "IArray<" + name + ">", _Method)
        {
        }
        public override System.Type InputType => typeof(IArray<T>);

        public override ViperPassThroughOp PassThroughOp => new ViperPassThroughOp<IArray<T>>();
    }
    /// <summary>
    /// A pass through node base class. This nodes simply return the input value, cast to their type.
    /// </summary>
    public abstract class ViperPassThroughOp : ViperOp
    {
        // We currently do not check that Name corresponds to some type and that signature is generated by it.
        public ViperPassThroughOp(string name, MethodInfo signature)
            : base("Pass-through: " + name, signature)
        {
            // Every pass-through gets the same category and description pattern, taken from the
            // signature's return type.
            Category = "Pass-through";
            Description = string.Format("A node that returns the value passed to it of type {0}", Util.Util.TypeStringDisplay(signature.ReturnType));
            // Pass-through nodes are marked NotMappable for every T.
            NotMappable = true;
            DisplayName = "Pass-through: " + Util.Util.TypeString(signature.ReturnType);
        }
    }

    /// <summary>
    /// A pass through node. This nodes simply return the input value.
    /// </summary>
    public class ViperPassThroughOp<T> : ViperPassThroughOp
    {
        /// <summary>
        /// Takes and returns T, so the signature has one input and one output of the same type.
        /// </summary>
        static T GetValue(T x) { throw new NotIntendedTobeCalledException(); }
        static readonly MethodInfo _Method = typeof(ViperPassThroughOp<T>).GetMethod("GetValue",
                                        BindingFlags.NonPublic | BindingFlags.Static);
        public ViperPassThroughOp() : base(typeof(T).Name, _Method)
        { }
    }

    public class ViperEmptyArrayOp : ViperOp
    {
        public ViperEmptyArrayOp(string name, MethodInfo signature)
            : base(name + "EmptyArray", signature)
        {
            Category = "Array";
            Description = string.Format("A node that returns an empty IArray of type {0}", Util.Util.TypeStringDisplay(signature.ReturnType));
        }
    }

    public class ViperEmptyArrayOp<T> : ViperEmptyArrayOp
    {
        public static IArray<T> GetValue()
        {
            // Unlike the other stubs, this has a real body that returns an empty immutable array
            // of T.
            return ImmutableArray.Nil<T>();
        }
        /// <summary>
        /// This GetValue is public, so Public is needed here instead of the NonPublic flag used for
        /// the other stubs.
        /// </summary>
        static readonly MethodInfo _Method = typeof(ViperEmptyArrayOp<T>).GetMethod("GetValue",
                                BindingFlags.Public | BindingFlags.Static);
        /// <summary>
        /// The node name is the type name plus "EmptyArray"; for example, double gives
        /// "DoubleEmptyArray".
        /// </summary>
        public ViperEmptyArrayOp() : base(typeof(T).Name, _Method)
        { }
    }

    public class ViperGenericPassThroughOp : ViperPassThroughOp
    {
        static T GetValue_any<T>(T x) { throw new NotIntendedTobeCalledException(); }
        static IArray<T> GetValue_array<T>(IArray<T> x) { throw new NotIntendedTobeCalledException(); }
        static Util.Cache<T> GetValue_cache<T>(Util.Cache<T> x) { throw new NotIntendedTobeCalledException(); }
        static Tuple<T0, T1> GetValue_tuple2<T0, T1>(Tuple<T0, T1> x) { throw new NotIntendedTobeCalledException(); }
        
        static Tuple<T0, T1, T2> GetValue_tuple3<T0, T1, T2>(Tuple<T0, T1, T2> x) { throw new NotIntendedTobeCalledException(); }

        static Func<TR> GetValue_function0<TR>(Func<TR> x) { throw new NotIntendedTobeCalledException(); }
        static Func<T0, TR> GetValue_function1<T0, TR>(Func<T0, TR> x) { throw new NotIntendedTobeCalledException(); }
        static Func<T0, T1, TR> GetValue_function2<T0, T1, TR>(Func<T0, T1, TR> x) { throw new NotIntendedTobeCalledException(); }
        static Func<T0, T1, T2, TR> GetValue_function3<T0, T1, T2, TR>(Func<T0, T1, T2, TR> x) { throw new NotIntendedTobeCalledException(); }

        /// <summary>
        /// The suffix rules match ViperGenericInputOp: an unknown name makes GetMethod return null.
        /// </summary>
        public ViperGenericPassThroughOp(string name) : base(name, typeof(ViperGenericPassThroughOp).GetMethod("GetValue_" + name,
                                        BindingFlags.NonPublic | BindingFlags.Static))
        { }
    }

    // The only compound node.
    public class ViperCompoundOutput : ViperOutputBaseOp
    {
        /// <summary>
        /// A void return with one generic parameter describes a node that consumes a value and
        /// produces none.
        /// </summary>
        static void GetValue<T>(T x) { throw new NotIntendedTobeCalledException(); }
        static readonly MethodInfo _Method = typeof(ViperCompoundOutput).GetMethod("GetValue",
                                    BindingFlags.NonPublic | BindingFlags.Static);

        public ViperCompoundOutput()
            : base("Output: compound", _Method)
        {
            Description = "Output node for a compound.";
        }
        public override System.Type InputType => GetReturnType();
    }

    public abstract class ViperImplicitParameterBaseOp : ViperInputBaseOp
    {
        /// <summary>
        /// variable_name is kept separately from typeName and is used later when the op is
        /// instantiated.
        /// </summary>
        public ViperImplicitParameterBaseOp(string baseName, string typeName, MethodInfo signature, string variable_name,
                                string description) : base(baseName, typeName, signature)
        {
            Category = "Implicit parameters";
            Description = description;
            VariableName = variable_name;
        }

        public override ViperNode Instance()
        {
            // Forwards the stored VariableName. The property is settable and read on each call, so
            // a change after construction affects every later instance.
            return Instance(VariableName);
        }

        public string VariableName { get; set; }
    }
}
