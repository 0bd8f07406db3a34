/*
 * Unifies terms built from constants, named variables and nested lists, producing a map from
 * variable names to the elements they must equal. Unify handles each pairing of element kinds and
 * rejects mismatches with UnificationError. For lists it unifies the heads, applies those bindings
 * to both tails through Substitute, unifies the tails and merges the results. It then calls
 * ResolveVariables so that bound values naming other bound variables are replaced by what those
 * resolve to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ViperEngine.Resources;

namespace ViperEngine.Util
{
  public class Unifier
  {
    public class UnificationError : Exception
    {
      public Element Element1;
      public Element Element2;

      public UnificationError(Element e1, Element e2, string msg) : base(
          string.Format(Resource.UnificationErrorDuringUnification, e1, e2,
            msg))
      {
        Element1 = e1;
        Element2 = e2;
      }
    }

    public abstract class Element
    {
      protected Element()
      {
      }
    }

    public class List : Element
    {
      public List<Element> Elements = new ();

      public List(IEnumerable<Element> elements)
      {
        Elements = elements.ToList();
      }

      public bool VariableOccurs(string name)
      {
        return Elements.OfType<Variable>().Any(x => x.Name == name) ||
               Elements.OfType<List>().Any(xs => xs.VariableOccurs(name));
      }

      public int Count => Elements.Count;
      public bool Empty => Count == 0;
      public Element this[int n] { get => Elements[n]; set => Elements[n] = value; }

      public Element Head => Elements[0];

      /// <summary>
      /// Builds a new List on each call, so editing Tail does not change this list.
      /// </summary>
      public List Tail =>
        new (Elements.Skip(1));

      public override string ToString()
      {
        return "(" + string.Join(" ", Elements) + ")";
      }
    }

    public class Constant : Element
    {
      public readonly string Name;
      public readonly object Data;

      public Constant(string name, object data)
      {
        Name = name;
        Data = data;
      }

      public override string ToString()
      {
        return Data?.ToString() ?? string.Empty;
      }
    }

    public class Variable : Element
    {
      public readonly string Name;
      public readonly object Data;

      public Variable(string name, object data)
      {
        Name = name;
        Data = data;
      }

      public override string ToString()
      {
        return $"@{Name} = {Data}";
      }
    }

    /// <summary>
    /// True for anything that is neither a List nor a string, including Variable elements.
    /// </summary>
    public static bool IsConstant(object e)
    {
      return !(e is List) && !(e is string);
    }

    /// <summary>
    /// Replaces bound variables with their bindings in one pass and rebuilds lists; a binding that
    /// itself holds variables is inserted as is, not substituted again.
    /// </summary>
    public static Element Substitute(
      Dictionary<string, Element> bindings, Element x)
    {
      if (x is Variable)
      {
        var v = (Variable) x;

        return !bindings.ContainsKey(v.Name) ? x : bindings[v.Name];
      }

      return x is List l
        ? new List(l.Elements.Select(e => Substitute(bindings, e)))
        : x;
    }

    public static bool VariableOccursInList(List xs, Variable x)
    {
      return xs.VariableOccurs(x.Name);
    }

    public static Element ResolveVariables(
      Dictionary<string, Element> d, Element e,
      HashSet<Variable> visited)
    {
      if (e is Constant) return e;

      if (e is Variable v)
      {
        // A variable already met on this path of the resolution is returned unresolved, so a chain
        // such as A→B→A ends.
        if (visited.Contains(v)) return v;

        visited.Add(v);

        return d.ContainsKey(v.Name) ? ResolveVariables(d, d[v.Name], visited) : v;
      }

      if (e is List l)
      {
        // Each element gets its own copy of visited, so a variable met in one sibling does not
        // stop it resolving in another.
        return new List(l.Elements.Select(x => ResolveVariables(d, x, new HashSet<Variable>(visited))));
      }

      throw new Exception(Resource.UnrecognizedElementType);
    }

    /// <summary>
    ///   Calls ResolveVariables in-place.
    /// </summary>
    public static void ResolveVariables(Dictionary<string, Element> d)
    {
      // Keys are copied first because assigning d[k] while enumerating d.Keys would invalidate the
      // enumerator; keys handled later see values that are already resolved.
      foreach (var k in d.Keys.ToArray())
      {
        d[k] = ResolveVariables(d, d[k], new ());
      }
    }

    public static Dictionary<string, Element> Unify(Element e1, Element e2)
    {
      if (e1 is Constant && e2 is Constant)
      {
        var c1 = ((Constant) e1).Data;
        var c2 = ((Constant) e2).Data;

        // Constants match when Data is equal by Equals or both are null; a null and a non-null
        // never match.
        if (c1 != null && c1.Equals(c2) || c1 == null && c2 == null) return new ();

        throw new UnificationError(e1, e2, Resource.ConstantsDoNotMatch);
      }

      if (e1 is Variable)
      {
        var v = (Variable) e1;

        // A variable already equals itself, and binding it to itself would block its real binding.
        if (e2 is Variable w && w.Name == v.Name) return new ();

        // The occurs check runs only when the other side is a list; binding X to (1 @X) would need
        // an infinite term.
        if (e2 is List && VariableOccursInList((List) e2, v))
          throw new UnificationError(e1, e2,
            string.Format(Resource.CyclicalBinding, v.Name));

        return new ()
        {
          {v.Name, e2}
        };
      }

      if (e2 is Variable)
      {
        var v = (Variable) e2;

        if (e1 is List && VariableOccursInList((List) e1, v))
          throw new UnificationError(e1, e2,
            string.Format(Resource.CyclicalBinding, v.Name));

        return new ()
        {
          {v.Name, e1}
        };
      }

      // After the variable cases, only a pair of lists can still unify, so a constant against a
      // list fails here.
      if (!(e1 is List a) || !(e2 is List b))
        throw new UnificationError(e1, e2,
          Resource.UnificationErrorOnlyListsVariablesConstantsCanBeUnified);

      // Two empty lists unify with no bindings; one empty and one not means the lengths differ.
      if (a.Empty || b.Empty)
      {
        if (!a.Empty || !b.Empty)
          throw new UnificationError(e1, e2, Resource.ListsAreNotTheSameLength);

        return new ();
      }

      // Example: (@X 2) with (1 @Y): the heads give {X:1}, the tails (2) and (@Y) give {Y:2}, and
      // the result is {X:1, Y:2}.
      var head = Unify(a.Head, b.Head);

      foreach (var ss in Unify(Substitute(head, a.Tail),
        Substitute(head, b.Tail)))
      {
        // A pair already in head is skipped; a key already bound to a different value makes Add
        // throw.
        if (!head.Contains(new KeyValuePair<string, Element>(ss.Key, ss.Value))) head.Add(ss.Key, ss.Value);
      }

      // Resolves chains, so {X:@Y, Y:1} becomes {X:1, Y:1}.
      ResolveVariables(head);

      return head;
    }
  }
}
