using System;
using System.Reflection;
using ViperEngine.Util;

namespace ViperEngine
{
    public abstract class ViperInputBaseOp : ViperOp
    {
        public readonly string BaseName;

        public readonly string TypeName;

        /// <summary>
        /// The identifier joins the two names, so "Input" and "Int32" give "Input: Int32".
        /// InputType is read during base construction, so an override must not rely on fields set
        /// in the derived constructor.
        /// </summary>
        public ViperInputBaseOp( string baseName, string identifierName, MethodInfo signature )
            : base( baseName + ": " + identifierName, signature )
        {
            this.BaseName = baseName;
            this.TypeName = identifierName;
            var type = this.InputType;
            this.Description = string.Format( "A compound input node of type {0}", Util.Util.TypeStringDisplay( type ) );
            this.Category = "Inputs";
            // Replaces the display name that the base constructor derived from the identifier.
            this.DisplayName = baseName + ": " + Util.Util.TypeString( InputType );
        }

        /// <summary>
        /// In cases of a typeless instance we will give it the text "_untitled_" as a name that a user could change in a UI
        /// </summary>
        /// <returns></returns>
        public override ViperNode Instance()
        {
            return this.Instance( "_untitled_" );
        }

        public abstract Type InputType
        {
            get;
        }

        public ViperInputNode Instance( string name )
        {
            return new ViperInputNode( this, name );
        }

        public abstract ViperPassThroughOp PassThroughOp
        {
            get;
        }
    }
}
