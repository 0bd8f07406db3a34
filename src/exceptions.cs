/*
 * Defines the engine's exception types: compile and type-resolution failures tied to a node,
 * invalid or null operator arguments, and calls to methods that must not run. Node errors hand a
 * node, a resource string and the message to ViperException. The argument errors derive from
 * ArgumentException and build their message from a method and one of its parameters.
 */
using System;

using ViperEngine;
using ViperEngine.Resources;

namespace ViperEngine
{
  /// <summary>
  /// コンパイルに失敗したときに呼び地雷
  /// </summary>
  public class ViperCompilerException : ViperException
  {
    /// <summary>
    /// Passes the node, the compiler-error resource string, the message and the optional inner
    /// exception straight to the ViperException base.
    /// </summary>
    public ViperCompilerException(ViperNode node, string message, Exception inner = null) :
      base(node, Resource.ViperCompilerError, message, inner)
    {
    }
  }

  /// <summary>
  /// オペレータのnull値
  /// </summary>
  public class ViperNullArgumentException : ArgumentException
  {
    /// <summary>
    /// Fills the format with the parameter's zero-based position, its name and the method name; for
    /// parameter y, second in Add, the values are 1, "y" and "Add".
    /// </summary>
    public ViperNullArgumentException(System.Reflection.MethodBase mi, System.Reflection.ParameterInfo pi) :
      base(string.Format(MessageFormat, pi.Position, pi.Name, mi.Name))
    { }

    /// <summary>
    /// These constructors pass their arguments through to ArgumentException unchanged, without the
    /// resource format.
    /// </summary>
    public ViperNullArgumentException() { }
    public ViperNullArgumentException(string message) : base(message) { }
    public ViperNullArgumentException(string message, Exception innerException) : base(message, innerException) { }
    public ViperNullArgumentException(string message, string paramName) : base(message, paramName) { }
    public ViperNullArgumentException(string message, string paramName, Exception innerException) : base(message, paramName, innerException) { }

    /// <summary>
    /// As a static readonly field the format string is read once, when the type is first
    /// initialized, and reused for every message.
    /// </summary>
    private static readonly string MessageFormat = Resource.OperatorParameterCannotBeNull;
  }

  /// <summary>
  /// オペレータの不正な値
  /// </summary>
  public class ViperInvalidArgumentException : ArgumentException
  {
    public ViperInvalidArgumentException(System.Reflection.MethodBase mi, System.Reflection.ParameterInfo pi) :
      base(string.Format(MessageFormat, pi.Position, pi.Name, mi.Name))
    { }

    public ViperInvalidArgumentException() { }
    public ViperInvalidArgumentException(string message) : base(message) { }
    public ViperInvalidArgumentException(string message, Exception innerException) : base(message, innerException) { }
    public ViperInvalidArgumentException(string message, string paramName) : base(message, paramName) { }
    public ViperInvalidArgumentException(string message, string paramName, Exception innerException) : base(message, paramName, innerException) { }

    /// <summary>
    /// Like the null-argument format, it is loaded once and shared by every instance.
    /// </summary>
    private static readonly string MessageFormat = Resource.OperatorParameterInvalid;
  }

  /// <summary>
  /// 型解決エラー
  /// </summary>
  public class ViperTypeResolutionException : ViperException
  {
    public ViperTypeResolutionException(ViperNode node, string message, Exception inner = null) :
      base(node, Resource.ViperTypeError, message, inner)
    {
    }
  }

  /// <summary>
  /// Deriving from NotImplementedException lets handlers for that type catch this one too.
  /// </summary>
  public class NotIntendedTobeCalledException : NotImplementedException
  {
    public NotIntendedTobeCalledException() : base(Resource.MethodNotIntendedToBeCalled)
    {
    }
  }
}
