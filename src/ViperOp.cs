/*
 * Describes an operator built from a reflected method: its parameters become input ports, and
 * attributes on the method set description, impurity, deprecation and mappability. Instance
 * creates graph nodes, and each op exposes a value output port at index 0 and a function output
 * port at index 1. The static Register methods construct ops and add them to
 * ViperContext.OpContext. RegisterPrimitiveOperators adds the built-in set, RegisterStaticMethods
 * turns every public static method of a type and of its nested types into a ViperMethodOp, and
 * RegisterTypeBasedOperators adds input, pass-through and empty-array ops for a type known at run
 * time.
 */
using System;
using System.Linq;
using System.Reflection;
using ViperEngine.Resources;
using ViperEngine.Util;

namespace ViperEngine
{
    public abstract class ViperOp
    {
        /// <summary>
        /// The unique identifier of the operator, and is also the error message name without any Mapping or _M.
        /// </summary>
        public readonly string Identifier;

        /// <summary>
        /// User-facing name, i.e Override Identifier.
        /// </summary>
        public virtual string DisplayName
        {
            get;
            set;
        }

        public string Description;

        /// <summary>
        /// For organizing and categorizing operators.
        /// </summary>
        public virtual string Category { get; set; }

        /// <summary>
        /// One port per method parameter, in parameter order.
        /// </summary>
        public ViperPort[] InputPorts;

        public MethodInfo MethodInfo;

        /// <summary>
        /// Set to true if the primitive operator has a side effect or changes or mutates state
        /// </summary>
        public bool Impure { get; set; }

        public virtual bool Deprecated { get; set; }

        public string DeprecationMessage { get; set; }

        public bool NotMappable { get; set; }

        public ViperPort OutputValuePort
        {
            get
            {
                // Creates a new ViperPort on each read, so two reads never return the same object.
                return new ViperPort
                {
                    Name = "",
                    Index = 0,
                    Op = this,
                    PortType = ViperPortType.OutputValue
                };
            }
        }

        public ViperPort OutputFunctionPort
        {
            get
            {
                return new ViperPort
                {
                    Name = "",
                    Index = 1,
                    Op = this,
                    PortType = ViperPortType.OutputFxn
                };
            }
        }

        protected ViperOp( string identifier, MethodInfo method )
        {
            this.Identifier = identifier;
            this.MethodInfo = method;
            // Port i takes parameter i's name and Index i; PortType is not set here.
            this.InputPorts = method.GetParameters().Select( ( p, i ) => new ViperPort { Index = i, Name = p.Name, Op = this } ).ToArray();

            // For example, "Create_Cache" becomes "Create Cache". Subclass constructors can
            // overwrite it afterwards.
            this.DisplayName = this.Identifier.Replace( "_", " " );
            this.Description = "";
            this.Deprecated = false;
            this.DeprecationMessage = "";
            // The category defaults to the declaring type's name, or null if the method has none.
            this.Category = method.DeclaringType?.Name;

            var attributes = method.GetCustomAttributes( typeof( DescriptionAttribute ), true );
            if ( attributes.Length != 0 )
            {
                // At most one Description attribute is allowed, and inherited ones count because
                // the inherit flag is true; more than one throws.
                if ( attributes.Length > 1 )
                {
                    throw new Exception( Resource.MultipleDescriptionAttributesForMethod );
                }

                var description = (DescriptionAttribute)attributes[ 0 ];
                this.Description = description.Text;
            }

            // The presence of ImpureAttribute is enough to mark the op impure.
            this.Impure = method.GetCustomAttributes( typeof( ImpureAttribute ), true ).Any();

            var deprecatedAttributes = method.GetCustomAttributes( typeof( DeprecatedAttribute ), true );
            if ( deprecatedAttributes.Length != 0 )
            {
                if ( deprecatedAttributes.Length > 1 )
                {
                    throw new Exception( Resource.MultipleDeprecationAttributesForMethod );
                }

                var deprecated = (DeprecatedAttribute)deprecatedAttributes[ 0 ];
                this.Deprecated = true;
                this.DeprecationMessage = deprecated.Text;
                // Deprecated ops are grouped under "Deprecated", replacing the default category.
                // Code that sets Category after construction can still change it.
                this.Category = "Deprecated";
            }

            this.NotMappable = method.GetCustomAttributes( typeof( NotMappable ), true ).Any();
        }

        public bool IsCachingOperator
        {
            // Exact, case-sensitive identifier match.
            get { return Identifier == "CreateCache" || Identifier == "CreateStaticCache"; }
        }

        public Type GetInputType( int n )
        {
            // Reads the parameters by reflection on each call; n must be a valid parameter index.
            return MethodInfo.GetParameters()[ n ].ParameterType;
        }

        public Type GetReturnType()
        {
            return MethodInfo.ReturnType;
        }

        public Type GetFunctionType()
        {
            return Util.Util.MethodInfoToFuncType( this.MethodInfo );
        }

        public override string ToString()
        {
            return Identifier;
        }

        /// <summary>
        /// Return a fresh instance of a node that the operator can make
        /// </summary>
        /// <returns></returns>
        public virtual ViperNode Instance()
        {
            // The base creates a plain node; subclasses override this to return specialized node
            // types.
            return new ViperNode( this );
        }

        public static void RegisterPrimitiveOperators()
        {
            ViperContext.OpContext.RegisterOp( new ViperConstantOp( "", typeof( string ) ) );
            // binary primitive operators
            foreach ( var signature in typeof( ViperPrimitiveBinaryOpSignatures ).GetMethods( BindingFlags.Static | BindingFlags.Public ) )
            {
                // Registers one binary op for each public static method of
                // ViperPrimitiveBinaryOpSignatures.
                ViperOp.Register( new ViperPrimitiveBinaryOp( signature ) );
            }

            RegisterStaticMethods( typeof( ViperPrimitiveOps ) );
            // Each call registers three ops for the type: input, pass-through and empty array.
            RegisterTypeAsInput<int>();
            RegisterTypeAsInput<float>();
            RegisterTypeAsInput<string>();
            RegisterTypeAsInput<bool>();
            // Generic input ops and generic pass-through ops are registered for the same nine kind
            // names.
            Register( new ViperGenericInputOp( "any" ) );
            Register( new ViperGenericInputOp( "array" ) );
            Register( new ViperGenericInputOp( "cache" ) );
            Register( new ViperGenericInputOp( "tuple2" ) );
            Register( new ViperGenericInputOp( "tuple3" ) );
            Register( new ViperGenericInputOp( "function0" ) );
            Register( new ViperGenericInputOp( "function1" ) );
            Register( new ViperGenericInputOp( "function2" ) );
            Register( new ViperGenericInputOp( "function3" ) );
            Register( new ViperGenericPassThroughOp( "any" ) );
            Register( new ViperGenericPassThroughOp( "array" ) );
            Register( new ViperGenericPassThroughOp( "cache" ) );
            Register( new ViperGenericPassThroughOp( "tuple2" ) );
            Register( new ViperGenericPassThroughOp( "tuple3" ) );
            Register( new ViperGenericPassThroughOp( "function0" ) );
            Register( new ViperGenericPassThroughOp( "function1" ) );
            Register( new ViperGenericPassThroughOp( "function2" ) );
            Register( new ViperGenericPassThroughOp( "function3" ) );
            Register( new ViperCompoundOutput() );
        }

        public static void Register( ViperOp op )
        {
            ViperContext.OpContext.RegisterOp( op );
        }

        public static void RegisterStaticMethods( System.Type t )
        {
            string category = null;
            var categoryAttributes = t.GetCustomAttributes( typeof( CategoryAttribute ), true );
            if ( categoryAttributes.Length != 0 )
            {
                if ( categoryAttributes.Length > 1 )
                {
                    throw new Exception( Resource.MultipleCategoryAttributesForType );
                }

                // A type may carry at most one Category attribute; more than one throws.
                category = ((CategoryAttribute)categoryAttributes[ 0 ]).Text;
            }

            foreach ( var method in t.GetMethods( BindingFlags.Static | BindingFlags.Public ) )
            {
                var op = new ViperMethodOp( method );
                if ( category != null )
                {
                    // Applied after construction, so the type's category replaces the one the
                    // constructor chose, including "Deprecated".
                    op.Category = category;
                }

                ViperContext.OpContext.RegisterOp( op );
            }

            // Public nested types are registered recursively. Each reads its own
            // CategoryAttribute, because the outer category is not passed down.
            foreach ( var nested in t.GetNestedTypes() )
            {
                RegisterStaticMethods( nested );
            }
        }

        public static void RegisterTypeAsParameter<T>()
        {
            ViperContext.OpContext.RegisterOp( new ViperParameterOp<T>() );
        }

        /// <summary>
        /// For parameters the compiler needs 'nice' types
        /// but we must be able to differentiate parameters of the same type.
        ///
        /// This is useful for structs composed of the same type for example (float3).
        /// In that case, there must be one RegisterParameterWithType per float in the struct,
        /// with a unique parameter name given here.
        /// </summary>
        public static void RegisterParameterWithType<T>( string name )
        {
            ViperContext.OpContext.RegisterOp( new ViperParameterOp<T>( name ) );
        }

        public static void RegisterArrayTypeAsParameter<T>()
        {
            // The name comes from typeof(T).Name, so float gives "Single".
            ViperContext.OpContext.RegisterOp( new ViperArrayParameterOp<T>( typeof( T ).Name ) );
        }

        public static void RegisterTypeAsInput<T>() { 
        
            ViperContext.OpContext.RegisterOp( new ViperInputOp<T>() );
            ViperContext.OpContext.RegisterOp( new ViperPassThroughOp<T>() );
            ViperContext.OpContext.RegisterOp( new ViperEmptyArrayOp<T>() );
        }

        public static void RegisterTypeBasedOperators( System.Type t )
        {
            // These types are skipped. Void and by-ref types cannot be generic arguments, and
            // generic types are excluded altogether.
            if ( t.IsGenericParameter || t.IsGenericType || t.IsGenericTypeDefinition || t.ContainsGenericParameters || t.IsByRef ||
                t == typeof( void ) )
            {
                return;
            }

            try
            {
                // Calls RegisterTypeAsInput<T> by reflection because t is known only at run time.
                // Any exception, including one thrown by RegisterOp, is swallowed, and ops
                // registered before the failure stay registered.
                typeof( ViperOp ).GetMethod(
                        "RegisterTypeAsInput"
                ).MakeGenericMethod( t ).Invoke(
                    null, new object[]
                    {
                    }
                );
            }
            catch
            {
            }
        }
    }
}
