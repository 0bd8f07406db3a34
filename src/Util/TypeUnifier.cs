/*
 * Infers the type arguments of a generic method for a node by turning types into Unifier terms and
 * unifying the node's parameter types with the actual argument types. Generic parameters become
 * variables, constructed generic types become lists headed by their definition, and other types
 * become constants. Variable names are cached per Type in typesToNames, and the last unification
 * result is kept in bindings. ResolveGenerics relies on both, so it only works after UnifyMethod
 * has seen the parameter. Any failure during inference is rethrown as MethodInferenceException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ViperEngine.Resources;

namespace ViperEngine.Util
{
	public class TypeUnifier
	{
		private int Id;
		private Dictionary<Type, string> typesToNames = new Dictionary<Type, string>();
		private Dictionary<string, Unifier.Element> bindings;

		public class MethodInferenceException : Exception
		{
			public ViperNode Node;
			public Type[] ArgTypes;

			/// <summary>
			/// The message names the node and joins the argument types with commas.
			/// </summary>
			public MethodInferenceException(ViperNode node, Type[] argTypes, Exception e) : base(string.Format(Resource.MethodInferenceFailedForNodeWithArguments, node.FullName, string.Join(",", argTypes.AsEnumerable())), e)
			{
				Node = node;
				ArgTypes = argTypes;
			}
		}

		private string GenericTypeParameterToName(Type t)
		{
			if (!t.IsGenericParameter) { throw new ArgumentException(string.Format(Resource.ExpectedGenericParameter, t));}
			if (!typesToNames.ContainsKey(t))
			{
				// The name is fixed the first time a parameter is seen. Example: T first met while
				// Id is 1 becomes "$T_1" and keeps that name even after Id grows.
				string name = "$" + t.Name + "_" + Id;
				typesToNames.Add(t,name);
			}

			return typesToNames[t];
		}

		private Unifier.Element TypeToUnifierElement(Type t)
		{
			Unifier.Element result;
			if (t.IsGenericParameter)
			{
				result = new Unifier.Variable(GenericTypeParameterToName(t), t);
			}
			else if (t.IsGenericType)
			{
				List<Unifier.Element> elements = new List<Unifier.Element>();
				var genType = t.GetGenericTypeDefinition();
				Unifier.Constant head = new Unifier.Constant(genType.Name, genType);
				elements.Add(head);
				// Example: List<T> becomes a list of the constant for the List`1 definition
				// followed by the variable for T.
				elements.AddRange(t.GetGenericArguments().Select(TypeToUnifierElement));
				result = new Unifier.List(elements);
			}
			else
			{
				result = new Unifier.Constant(t.Name, t);
			}

			return result;
		}

		private Unifier.List TypesToUnifierElement(params Type[] types)
		{
			List<Unifier.Element> elements = new List<Unifier.Element>();
			foreach (Type t in types)
			{
				// Id is bumped for each top-level type and persists on the instance, but only
				// parameters not yet in typesToNames pick up the new value.
				Id++;
				elements.Add(TypeToUnifierElement(t));
			}
			return new Unifier.List(elements);
		}

		private static Type UnifierElementToType(Unifier.Element elem)
		{
			Unifier.Constant constantResult = elem as Unifier.Constant;
			if (constantResult != null)
			{
				return (Type)constantResult.Data;
			}

			Unifier.List listNode = elem as Unifier.List;
			if (listNode != null)
			{
				// A list's head must be an open generic definition; its tail types are substituted
				// back in with MakeGenericType.
				Type headType = UnifierElementToType(listNode.Head);
				if (headType == null || headType.IsGenericTypeDefinition == false)
				{
					throw new Exception(Resource.ExpectedGenericTypeDefinitionAtHeadOfList);
				}
				Type[] containedTypes = listNode.Tail.Elements.Select(UnifierElementToType).ToArray();
				return headType.MakeGenericType(containedTypes);
			}

			Unifier.Variable variableNode = elem as Unifier.Variable;
			if (variableNode != null)
			{
				// A variable that stays unbound maps back to the generic parameter it came from.
				return (Type)variableNode.Data;
			}

			//This is not the base method to call for generic methods to be resolved.
			throw new ArgumentException(string.Format(Resource.UnrecognizedUnifierElementType,elem.GetType()));
		}

		public MethodInfo UnifyMethod(ViperNode node, MethodInfo method, params Type[] argTypes)
		{
			try
			{
				if (method.IsGenericMethod)
				{
					// Going back to the definition makes the arguments the open parameters, so
					// they match the keys in typesToNames.
					method = method.GetGenericMethodDefinition();
				}

				//Do not expect this function is called with non-generic.
				if (!method.IsGenericMethodDefinition)
				{
					return method;
				}

				// The node's parameter types and the argument types are unified as two lists, and
				// the resulting variable bindings are kept in the field.
				Unifier.List methodParameterElements = TypesToUnifierElement(node.ParameterTypesAugmentedOperator);
				Unifier.List argTypeElements = TypesToUnifierElement(argTypes);
				// The result is discarded. This call only registers names for parameters that
				// appear solely in the return type, so the name lookup below finds them.
				TypesToUnifierElement(method.ReturnType);

				bindings = Unifier.Unify(methodParameterElements, argTypeElements);
                
				List<Type> resultTypes = new List<Type>();
				var genericArgs = method.GetGenericArguments();
				for (int i = 0; i < genericArgs.Length; ++i)
				{
					Type t = genericArgs[i];
					// A type parameter used in neither a parameter nor the return type has no name.
					if (typesToNames.TryGetValue(t, out string name) && bindings.ContainsKey(name))
					{
						Type type = UnifierElementToType(bindings[name]);
						resultTypes.Add(type);
					}
					else
					{
						// A parameter with no binding is passed through unchanged.
						resultTypes.Add(t);
					}
				}

				return method.MakeGenericMethod(resultTypes.ToArray());
			}
			catch (Exception e)
			{
				// The node and argument types travel with the wrapped error so the caller can
				// report which call failed.
				throw new MethodInferenceException(node, argTypes, e);
			}
		}

		public Type ResolveGenerics(Type t)
		{
			if (t.IsGenericParameter)
			{
				// A bare parameter is resolved from its own binding.
				string name = typesToNames[t];
				// The typesToNames indexer throws KeyNotFoundException for a parameter never seen
				// by UnifyMethod.
				return bindings.ContainsKey(name) ? UnifierElementToType(bindings[name]) : t;
			}
			if (!t.IsGenericType)
			{
				return t;
			}

			// The type's own arguments are resolved, so IArray<T> on a method's T finds T's binding.
			List<Type> resultTypes = new List<Type>();
			var genericArgs = t.GetGenericArguments();
			for (int i = 0; i < genericArgs.Length; ++i)
			{
				resultTypes.Add(ResolveGenerics(genericArgs[i]));
			}

			// The type is rebuilt from its definition using the resolved arguments, so nested
			// parameters are substituted at any depth.
			return t.GetGenericTypeDefinition().MakeGenericType(resultTypes.ToArray());
		}
	}
}
