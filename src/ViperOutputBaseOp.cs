/*
 * Base for operators in the "Outputs" category that produce a plain ViperNode and report the type
 * they consume through InputType.
 */
using System;
using System.Reflection;

namespace ViperEngine
{
    public abstract class ViperOutputBaseOp : ViperOp
    {
        public ViperOutputBaseOp( string identifier, MethodInfo signature )
            : base( identifier, signature )

        {
            this.Category = "Outputs";
        }

        public override ViperNode Instance()
        {
            return new ViperNode( this );
        }

        public abstract Type InputType
        {
            get;
        }
    }
}
