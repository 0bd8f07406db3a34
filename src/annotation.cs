/*
 * Declares marker attributes that attach metadata to code elements: description text, category
 * text, a deprecation note, and two flags for operator methods, one for side effects and one to
 * block mapping into a project. None may be applied twice to one target. The first three accept
 * any target, the last two only methods, and all are read back by reflection.
 */
using System;
using System.Linq;

namespace ViperEngine
{
  /// <summary>
  /// 説明アトリビュート
  /// </summary>
  [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
  public class DescriptionAttribute : System.Attribute
  {
    /// <summary>
    /// Text is set only through the constructor, so it stays fixed once the attribute is built.
    /// </summary>
    public string Text { get; private set; }
    public DescriptionAttribute(string text)
    {
      this.Text = text;
    }
  }

  /// <summary>
  /// カテゴリアトリビュート
  /// </summary>
  [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
  public class CategoryAttribute : System.Attribute
  {
    public string Text { get; private set; }
    public CategoryAttribute(string text)
    {
      this.Text = text;
    }
  }

  /// <summary>
  /// そのノードは今後もう使わない、というアトリビュート
  /// </summary>
  [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
  public class DeprecatedAttribute : System.Attribute
  {
    public string Text { get; private set; }
    public DeprecatedAttribute()
    {
      // The parameterless form stores an empty string rather than null, so readers of Text need no
      // null check.
      this.Text = "";
    }
    public DeprecatedAttribute(string text)
    {
      this.Text = text;
    }
  }

  /// <summary>
  /// Operatorのメソッドに付与して、副作用のあるメソッドであることを意味します
  /// </summary>
  [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
  public class ImpureAttribute : System.Attribute
  {
    public ImpureAttribute()
    {
    }
  }



  /// <summary>
  /// Operatorのメソッドに付与して、プロジェクトへのマッピングを不可にする
  /// </summary>
  [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
  public class NotMappable : System.Attribute
  {
    /// <summary>
    /// The class lacks the usual Attribute suffix, so it is applied under its full name,
    /// NotMappable.
    /// </summary>
    public NotMappable()
    {
    }
  }

}
