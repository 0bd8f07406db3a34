using System;
using System.Reflection;

namespace ViperEngine
{
    public class ViperConstantOp<T> : ViperConstantBaseOp
    {
        /// <summary>
        /// The lookup needs the NonPublic and Static flags because GetValue is a private static
        /// stub; the MethodInfo only gives the node a signature and is never invoked.
        /// </summary>
        private static readonly MethodInfo _Method = typeof(ViperConstantOp<T>).GetMethod("GetValue", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// Do not call this method. It is a stub as a container used to get a constant value out of the compiler.
        /// </summary>
        private static T GetValue() { throw new NotIntendedTobeCalledException(); }

        public T Value;

        /// <summary>
        /// Every constant of type T shares the one MethodInfo from ViperConstantOp&lt;T&gt;, so the
        /// value itself lives only in the Value field.
        /// </summary>
        public ViperConstantOp(T x) : base("Constant", _Method)
        {
            this.Value = x;
        }

        public override object GetConstant()
        {
            return Value;
        }
    }

    public class ViperGenericParameterOp : ViperParameterBaseOp
    {
        /// <summary>
        /// GetValue is a generic method definition here, so the MethodInfo is open until a concrete
        /// type is supplied.
        /// </summary>
        private static readonly MethodInfo _Method = typeof(ViperGenericParameterOp).GetMethod("GetValue", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// Do not call this method. It is a stub as a container used to get a parameter for the generic method.
        /// </summary>
        private static T GetValue<T>() { throw new NotIntendedTobeCalledException(); }

        public ViperGenericParameterOp() : base("Parameter", "any", _Method) { }

        /// <summary>
        /// The input type tracks the return type, so the parameter accepts whatever type it ends up
        /// producing.
        /// </summary>
        public override Type InputType
        {
            get { return GetReturnType(); }
        }

        public override ViperPassThroughOp PassThroughOp
        {
            get
            {
                return new ViperGenericPassThroughOp(TypeName);
            }
        }
    }
}
