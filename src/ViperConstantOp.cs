namespace ViperEngine
{
    using System.Reflection;

    /// <summary>
    /// Base class to represent constants in the form of <see cref="ViperOp"/>
    /// </summary>
    /// <seealso cref="ViperEngine.ViperOp" />
    public abstract class ViperConstantBaseOp : ViperOp
    {
        /// <summary>
        /// Gets the constant value as an object.
        /// </summary>
        public abstract object GetConstant();

        /// <summary>
        /// Initializes a new instance of the <see cref="ViperConstantBaseOp"/> class.
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        /// <param name="mi">The mi.</param>
        public ViperConstantBaseOp(string identifier, MethodInfo mi) : base(identifier, mi)
        {
        }
    }

    /// <summary>
    /// Class to represent an operation that returns a constant value in the form of an operator.
    /// </summary>
    /// <seealso cref="ViperEngine.ViperConstantBaseOp" />
    public class ViperConstantOp : ViperConstantBaseOp
    {
        // using reflection to call the generic function with the type we will need
        // later when the operator is composed into one flat operator.
        // e.g. T: Float, generic type: float32
        private static readonly MethodInfo _Method = typeof(ViperConstantOp).GetMethod("GetValue", BindingFlags.Static | BindingFlags.NonPublic);

        /// <summary>
        /// The constant value we will return.
        /// </summary>
        public readonly object Value;

        /// <summary>
        /// The type of the constant value.
        /// </summary>
        public readonly System.Type ValueType;

        // the static func we give to the initialization method.
        // this will just be replaced anyways.
        private static T GetValue<T>()
        {
            // Only the closed generic signature is used, through _Method.MakeGenericMethod(t) in
            // the constructor, so the return type is T; invoking this body throws.
            throw new NotIntendedTobeCalledException();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ViperConstantOp"/> class.
        /// </summary>
        /// <param name="x">The value to return.</param>
        /// <param name="t">The type of the constant value.</param>
        public ViperConstantOp(object x, System.Type t) : base("Constant", _Method.MakeGenericMethod(t))
        {
            Value = x;
            // ValueType is the same type the MethodInfo was closed over, so the two always agree
            // for a given instance.
            ValueType = t;
            // Assigned after base(...) has run, so these values replace whatever the base
            // constructor set for category and description.
            this.Category = "Constants";
            this.Description = @"Represents a constant value. Possible type examples:
Integer: 10
Floating point: 10.0 or 8.6E+4
String: ""Hello world"" or just some text
Boolean: true / false or True / False
Vector3: [1,2,3]
Vector4: [1,2,3,4]
Float Array: {1,2,3} or {}
";
        }

        /// <summary>
        /// Gets the constant value as an object.
        /// </summary>
        public override object GetConstant()
        {
            return Value;
        }
    }
}
