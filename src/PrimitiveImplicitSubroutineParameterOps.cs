/*
 * Declares methods that exist to be referenced rather than run. The parameter op passes its base a
 * reflected handle to a private GetValue, and the signature class lists binary operations by name
 * and type shape; every one of these method bodies throws.
 */
using System;
	

namespace ViperEngine
{
	/// <summary>
	/// Generic dummy op used as a stand-in to represent compilation parameters.	
	/// </summary>
	public class ViperImplicitParameterOp<T> : ViperImplicitParameterBaseOp
	{
		/// <summary>
		/// Looked up once per closed generic type T. The name and flags must match the private
		/// static GetValue below, or GetMethod returns null and that null reaches the base
		/// constructor.
		/// </summary>
		private static readonly System.Reflection.MethodInfo _Method = typeof(ViperImplicitParameterOp<T>).GetMethod("GetValue", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

		/// <summary>
		/// The type name given to base is the bare CLR name: T=int gives "Int32", and
		/// T=List&lt;int&gt; gives "List`1".
		/// </summary>
		public ViperImplicitParameterOp(string name, string variable_name, string description) : base (name, typeof(T).Name, _Method, variable_name, description){}
		public override System.Type InputType { get { return typeof(T); } }
		/// <summary>
		/// Reading this property always throws, using the message from the resource string.
		/// </summary>
		public override ViperPassThroughOp PassThroughOp => throw new Exception(ViperEngine.Resources.Resource.ImplicitParametersNoPassThroughOperations);
		/// <summary>
		/// Calling it throws; reflection needs a method whose return type is T.
		/// </summary>
		private static T GetValue() { throw new NotIntendedTobeCalledException (); }
	}

	public static class ViperPrimitiveBinaryOpSignatures
	{
		//Define the prim signature names 
		public static T Add<T>(T x, T y) { throw new System.NotImplementedException (); }
		public static T Multiply<T>(T x, T y) { throw new System.NotImplementedException(); }
		public static T Divide<T>(T x, T y) { throw new System.NotImplementedException (); }
		public static T Subtract<T>(T x, T y) { throw new System.NotImplementedException(); }
		public static T Modulo<T>(T x, T y) { throw new System.NotImplementedException(); }
		public static bool AndAlso(bool x, bool y) { throw new System.NotImplementedException(); }
		public static bool OrElse(bool x, bool y) { throw new System.NotImplementedException(); }
		
		/// <summary>
		/// Comparison signatures accept any T but always return bool.
		/// </summary>
		public static bool GreaterThan<T>(T x, T y) { throw new System.NotImplementedException(); }
		public static bool LessThan<T>(T x, T y) { throw new System.NotImplementedException(); }
		public static bool GreaterThanOrEqual<T>(T x, T y) { throw new System.NotImplementedException(); }
		public static bool LessThanOrEqual<T>(T x, T y) { throw new System.NotImplementedException(); }
		public static bool Equal<T>(T x, T y) { throw new System.NotImplementedException(); }
		public static bool NotEqual<T>(T x, T y) { throw new System.NotImplementedException(); }
		
		/// <summary>
		/// Bitwise and shift signatures are fixed to int operands and result, unlike the generic
		/// arithmetic ones above.
		/// </summary>
		public static int And(int x, int y) { throw new System.NotImplementedException(); }
		public static int Or(int x, int y) { throw new System.NotImplementedException(); }
		public static int ExclusiveOr(int x, int y) { throw new System.NotImplementedException(); }
		public static int LeftShift(int x, int y) { throw new System.NotImplementedException(); }
		public static int RightShift(int x, int y) { throw new System.NotImplementedException(); }
		
	}
}
