using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ViperEngine.Util;

namespace ViperEngine
{
    /// <summary>
    /// This class computes best representations of generic parameters that can be inferred by
    /// tracing input values to output value parameters.  In certain cases, like when the graph has no
    /// outputs, this is the only way a graph can be assigned output value types.
    /// 
    /// </summary>
    public class ViperGraphTypeResolver
    {
        /// <summary>
        /// All resolution state lives here, and every public member below either reads it or
        /// rebuilds it.
        /// </summary>
        readonly ViperTypeResolver tr;

        public ViperGraphTypeResolver(ViperNode rootNode, bool continueOnError=false) : this(rootNode.NodeTree.ToList(), rootNode, continueOnError) { }

        public ViperGraphTypeResolver(ViperGraph graph, bool continueOnError=false) : this(graph.RootNode.NodeTree.ToList(), graph.RootNode, continueOnError) { }

        public ViperGraphTypeResolver(List<ViperNode> nodes, ViperNode rootNode = null, bool continueOnError=false)
        {
            tr = new ViperTypeResolver();
            tr.ContinueOnError = continueOnError;
            // Resolution runs in the constructor, so a graph that fails to resolve throws here
            // unless continueOnError is set.
            tr.ResolveViperGraph(nodes, rootNode);
        }

        /// <summary>
        /// Each call reruns ComputeFinalTypes, so the result reflects any constraints added since
        /// the previous call.
        /// </summary>
        public MethodInfo GraphMethodInfo => tr.BuildGraphMethod(tr.RootNode, false);

        /// <summary>
        /// Renames generic parameters in FinalTypes so a compound's signature does not reuse
        /// clashing names. The renaming lasts only until the next recompute clears FinalTypes.
        /// </summary>
        public MethodInfo GraphMethodInfoForCompound => tr.BuildGraphMethod(tr.RootNode, false, true);

        public MethodInfo GetNodeAsFunctionMethodInfo(ViperNode node) => tr.BuildGraphMethod(node, true);

        public Type GetNodeAsFunctionWithResolvedTypes(ViperNode node) => Util.Util.MethodInfoToFuncType(GetNodeAsFunctionMethodInfo(node));

        public MethodInfo BuildCallableNodeMethod(ViperNode node) => tr.BuildCallableNodeMethod(node);

        public MethodInfo GetNodeWithResolvedTypes(ViperNode node) => tr.BuildResolvedNodeMethod(node, false);

        public void OutputDiagnostics() => tr.OutputDiagnostics();
    }

    public class ViperTypeResolver
    {
        public Dictionary<int, ViperType> BestTypes;

        public ViperNode? RootNode;

        /// <summary>
        /// A type as seen at one node. The same generic parameter on two nodes gives two distinct
        /// keys, so each node's use can land in its own type set.
        /// </summary>
        public class ViperType
        {
            public readonly ViperNode Node;
            public readonly Type Type;
            public readonly string TypeName;
            readonly int _hash;

            public ViperType(ViperNode node, Type type)
            {
                Node = node;
                Type = type;
                TypeName = type.TypeStringDisplay();
                // Built from the same two parts that Equals compares, so equal instances hash
                // equally.
                _hash = type.GetHashCode() + Node.Uid.GetHashCode();
            }

            public override bool Equals(object? obj)
            {
                return obj is ViperType vt && Equals(vt);
            }

            public bool Equals(ViperType vt) => Type == vt.Type && Node.Uid == vt.Node.Uid;

            public override string ToString() => $"{TypeName}({Node})";

            public override int GetHashCode() => _hash;
        }

        /// <summary>
        /// TypeSetIds maps every member to the id of the set holding it, and TypeSets holds the
        /// members. Merges must keep both in step.
        /// </summary>
        public readonly List<Tuple<ViperType, ViperType>> Constraints = new List<Tuple<ViperType, ViperType>>();
        public readonly Dictionary<ViperType, int> TypeSetIds = new Dictionary<ViperType, int>();
        public readonly Dictionary<int, HashSet<ViperType>> TypeSets = new Dictionary<int, HashSet<ViperType>>();
        public readonly Dictionary<int, Type> FinalTypes = new Dictionary<int, Type>();
        readonly HashSet<ViperNode> _visitedNodes = new HashSet<ViperNode>();

        /// <summary>
        /// Ids only grow. Ids of sets removed by a merge are never reused.
        /// </summary>
        int _newTypeSetId;

        /// <summary>
        /// If true, the type resolver will not stop on errors found during type resolution.  Types that problems
        /// produce will be left unresolved and default to the generic parameter type.
        /// </summary>
        public bool ContinueOnError;
        /// <summary>
        /// Resolve the computed algorithm represented in the nodes to determine appropriate input parameters and
        /// generic types.
        /// </summary>
        /// <param name="nodes"></param>
        /// <param name="rootNode"></param>
        public void ResolveViperGraph(List<ViperNode> nodes, ViperNode rootNode)
        {
            Queue<ViperNode> queue = new Queue<ViperNode>();
            if (rootNode != null)
            {
                RootNode = rootNode;
                queue.Enqueue(RootNode);
            }
            else
            {
                // Without a root, resolution starts from every node that feeds no other node.
                // ToDictionary throws if two nodes share an Id.
                Dictionary<long, ViperNode> found = nodes.ToDictionary(n => n.Id);
                // exclude nodes that are passed through to something further downstream
                foreach(ViperNode node in nodes)
                {
                    foreach(ViperConnection c in node.Inputs)
                    {
                        if (c!= null)
                            found.Remove(c.Source.Node.Id);
                    }
                }

                foreach (KeyValuePair<long, ViperNode> i in found)
                    queue.Enqueue(i.Value);

            }
            ResolveNodesWithConnections(queue);
            ComputeFinalTypes();
        }

        /// <summary>
        /// When we use variables we want to make sure final type parameters don't conflict.
        /// We do this by renaming all the type variables in the final types
        /// </summary>
        public void UniquelyNameFinalTypeVariables()
        {
            int count = 0;
            // Entries are copied first because assigning through the indexer while enumerating the
            // dictionary would throw.
            foreach (KeyValuePair<int, Type> type in FinalTypes.ToArray())
            {
                // only generic parameters need to be renamed due to use of static types
                if (type.Value.IsGenericParameter)
                    FinalTypes[type.Key] = Util.Util.GetNewGenericTypeParameter(count++, type.Value);
            }
        }

        /// <summary>
        /// This function produces concrete data types by mapping generic parameters to their most specific
        /// equivalents as determined during constraint generation/propagation.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="t"></param>
        /// <returns></returns>
        Type ResolveType(ViperNode node, Type t)
        {
            // Throws when the parameter has no type set or its set has no final type, so
            // FinalTypes must be computed first.
            if(t.IsGenericParameter)
            {
                int tsId = GetTypeSetId(node, t);
                if (!FinalTypes.ContainsKey(tsId))
                    throw new Exception(string.Format(Resources.Resource.CantFindReplacementType, t.TypeStringDisplay(), tsId));
                return FinalTypes[tsId];
            }

            if (t.IsGenericType)
            {
                // Rebuilds the constructed type with its arguments resolved in the same node's
                // context. For example, List<T> becomes List<int> when T's set resolved to int.
                Type[] gtDefParams = t.GetGenericArguments().Select(ga => ResolveType(node, ga)).ToArray();
                Type gtDef = t.GetGenericTypeDefinition();
                return gtDef.MakeGenericType(gtDefParams);
            }

            return t;
        }

        /// <summary>
        /// Produce final ViperType from given ViperType.  GenericParameter type will be 
        /// mapped to a concrete type as long as a concrete type is definitely selected.  Necessary
        /// for recursive ViperTypes that invoke functions which require further subsitution.
        /// </summary>
        /// <param name="vt"></param>
        /// <param name="visited"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        Type GetOrComputeFinalType(ViperType vt, HashSet<ViperType> visited = null)
        {
            if (visited == null)
                visited = new HashSet<ViperType>();

            // Meeting a type again on the current path means a set's best type refers back to
            // itself, such as T whose best type is List<T>.
            if (visited.Contains(vt))
                throw new Exception(string.Format(Resources.Resource.CircularTypeReference, vt));

            visited.Add(vt);

            try
            {
                if (vt.Type.IsGenericParameter)
                {
                    if (!TypeSetIds.ContainsKey(vt))
                        return vt.Type;

                    int setId = TypeSetIds[vt];
                    // The cached result is reused by later members of the same set.
                    if (FinalTypes.ContainsKey(setId))
                        return FinalTypes[setId];
                    if (!BestTypes.ContainsKey(setId))
                        throw new Exception(string.Format(Resources.Resource.NoBestType, vt, setId));

                    ViperType bestType = BestTypes[setId];
                    // ComputeFinalTypes seeds every set whose best type is a generic parameter, so
                    // this point is reached only when BestTypes no longer matches TypeSets.
                    if (bestType.Type.IsGenericParameter)
                        throw new Exception(string.Format(Resources.Resource.NoFinalType, vt));

                    Type finalType = GetOrComputeFinalType(bestType, visited);
                    FinalTypes.Add(setId, finalType);

                    return finalType;
                }

                if (!vt.Type.IsGenericType)
                    return vt.Type;

                // generic type -- need to concretize the generic parameters
                Type def = vt.Type.GetGenericTypeDefinition();
                // Arguments keep the outer type's node so their type set lookups use the same key.
                IEnumerable<Type> gtParams = vt.Type.GetGenericArguments().Select(ga => GetOrComputeFinalType(new ViperType(vt.Node, ga), visited));

                return def.MakeGenericType(gtParams.ToArray());
            }
            finally
            {
                // Removal on the way out means only the current path counts. The same type reached
                // through two separate arguments is not treated as circular.
                visited.Remove(vt);
            }
        }

        /// <summary>
        /// This function computes the final type of one of the type sets, sans unresolved GenericParameter types.
        /// </summary>
        /// <param name="id"></param>
        /// <exception cref="Exception"></exception>
        void ComputeFinalType(int id)
        {
            Type computedType = GetOrComputeFinalType(BestTypes[id]);
            // The id may already be present, either seeded as a generic parameter or added during
            // recursion, and Add would throw on a duplicate.
            if (!FinalTypes.ContainsKey(id))
                FinalTypes.Add(id, computedType);
        }

        /// <summary>
        /// Map a node's type to its type set id.
        /// </summary>
        /// <param name="node">Node which has type t.</param>
        /// <param name="t">A type.  Could be generic or concrete.</param>
        /// <returns></returns>
        int GetTypeSetId(ViperNode node, Type t)
        {
            // Lookup uses node and type together. A type never seen at this node throws.
            ViperType vt= new ViperType(node, t);
            if (!TypeSetIds.ContainsKey(vt))
                throw new Exception(string.Format(Resources.Resource.CouldNotFindTypeSetId, vt));
            return TypeSetIds[vt];
        }

        public MethodInfo BuildGraphMethod(ViperNode node, bool asFunction, bool renameFinalTypes = false)
        {
            // Clears and rebuilds FinalTypes, so renaming here replaces any renaming done by an
            // earlier call.
            ComputeFinalTypes(renameFinalTypes);

            IEnumerable<Type> parameterTypes;
            Type returnType;
            try
            {
                if (asFunction)
                {
                    // the node is treated as a function, so its arguments become the parameters
                    parameterTypes = node.ComputeOrGetFunction().Arguments.Select(a => ResolveType(a.Node, a.OperatorType)).ToArray();
                }
                else
                {
                    // using ViperInputNodes representing its eventual graph inputs, now a destination,
                    // to determine the source types
                    parameterTypes = node.GraphInputNodes.Select(i => ResolveType(i, i.InputType)).ToArray();
                }

                returnType = ResolveType(node, node.ValueTypeAugmentedOperator);
            }
            catch (Exception)
            {
                // When errors are tolerated, the unresolved operator signature is used as it
                // stands.
                if(!ContinueOnError)
                    throw;
                parameterTypes = node.ParameterTypesAugmentedOperator;
                returnType = node.ValueTypeAugmentedOperator;
            }

            return Util.Util.BuildMethodInfo(returnType, parameterTypes.ToArray());
        }

        /// <summary>
        /// This function build a MethodInfo that can be called when evaluation a Viper node tree.  This could
        /// return a dynamically built method if the resolved types differ from the original signature (ie, operator)
        /// </summary>
        /// <param name="node">A Viper method expression</param>
        /// <returns></returns>
        public MethodInfo BuildCallableNodeMethod(ViperNode node)
        {
            // Final types are not recomputed here. This relies on FinalTypes from the last
            // ComputeFinalTypes, which resolution itself runs.
            Type[] parameterTypes = node.MethodInfoRawOperator.GetParameters().Select(p => ResolveType(node, p.ParameterType)).ToArray();
            return Util.Util.BuildConcreteMethod(node.MethodInfoRawOperator, parameterTypes);
        }

        /// <summary>
        /// Build a resolved MethodInfo reflecting the extant types at its inputs and outputs after type resolution.
        /// </summary>
        /// <param name="node">A Viper Node whose type constraints have been resolved.</param>
        /// <param name="asFunction">Build a function interface rather than an method that takes Viper graph inputs.</param>
        /// <returns></returns>
        public MethodInfo BuildResolvedNodeMethod(ViperNode node, bool asFunction)
        {
            ComputeFinalTypes();
            IEnumerable<Type> parameterTypes;
            if (asFunction)
                parameterTypes = node.ComputeOrGetFunction().Arguments.Select(a => ResolveType(a.Node, a.OperatorType));
            else
                parameterTypes = node.ParameterTypesAugmentedOperator.Select(p => ResolveType(node, p)).ToArray();
            return Util.Util.BuildMethodInfo(ResolveType(node, node.ValueTypeAugmentedOperator), parameterTypes.ToArray());
        }

        /// <summary>
        /// Rank a given type by counting the type itself plus, recursively, all of its generic arguments.
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        int ComputeTypeScore(Type t)
        {
            // For example, List<Dictionary<int, string>> scores 1 + (1 + 1 + 1) = 4. A non-generic
            // type or a generic parameter scores 1.
            if (t == null) return 0;
            Type[] nestedTypes = t.GetGenericArguments();
            return 1 + nestedTypes.Sum(t1 => ComputeTypeScore(t1));
        }

        /// <summary>
        /// This is the NOT the place to implement type inheritance.  That should be taken care of ahead of time into
        /// "type functions".
        /// </summary>
        /// <param name="t1"></param>
        /// <param name="t2"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        ViperType? ChooseBetterType(ViperType t1, ViperType? t2)
        {
            try
            {
                if (t1 == null) return t2;
                if (t2 == null) return t1;

                // A generic parameter always loses to a non-parameter type. When both are
                // parameters, t1 is kept.
                if (t2.Type.IsGenericParameter) return t1;
                if (t1.Type.IsGenericParameter) return t2;

                if (t1.Type.IsGenericType || t2.Type.IsGenericType)
                {
                    if (!t2.Type.IsGenericType)
                        throw new Exception(string.Format(Resources.Resource.OnlyFirstTypeGeneric, t1, t2));

                    if (!t1.Type.IsGenericType)
                        throw new Exception(string.Format(Resources.Resource.OnlySecondTypeGeneric, t2, t1));

                    // Compares Type.Name, which holds neither namespace nor type arguments.
                    // List<int> and List<string> both read as List`1, so only the score decides
                    // between them.
                    if (t1.Type.Name != t2.Type.Name)
                        throw new Exception(string.Format(Resources.Resource.DifferentTypeDefinitions, t1, t2));

                    int t1Rank = ComputeTypeScore(t1.Type);
                    int t2Rank = ComputeTypeScore(t2.Type);

                    // Ties keep t1, the value accumulated so far, so the winner depends on set
                    // enumeration order.
                    return t1Rank >= t2Rank ? t1 : t2;
                }

                if (t1.Type.Name != t2.Type.Name)
                    throw new Exception(string.Format(Resources.Resource.DifferentConcreteTypes, t1, t2));

                return t1;
            }
            catch (Exception)
            {
                if (!ContinueOnError)
                    throw;
                // On a tolerated conflict the earlier choice stands and the later type is ignored.
                return t1;
            }
        }

        /// <summary>
        /// Seeding with null lets the first type always win its first comparison. An empty sequence
        /// returns null.
        /// </summary>
        ViperType? GetBestType(IEnumerable<ViperType> types) => types.Aggregate((ViperType?)null, ChooseBetterType);

        void AddToTypeSet(ViperType vType, int id)
        {
            if (TypeSetIds.ContainsKey(vType))
            {
                // During merges the id is overwritten so the moved member points at its new set.
                TypeSetIds[vType] = id;
            }
            else
            {
                TypeSetIds.Add(vType, id);
            }
            HashSet<ViperType> itemSet = TypeSets[id];

            // Returns if the type is already a member, which ends the recursion started by the
            // constraints added below.
            if(itemSet.Contains(vType)) 
                return;

            itemSet.Add(vType);


            IEnumerable<Type> gtParams = vType.Type.GetGenericParameters();
            foreach (Type tp in gtParams)
            {
                // Generic parameters nested in this type need their own sets before the
                // per-argument constraints below can join them.
                CreateNewTypeSetIfNeeded(new ViperType(vType.Node, tp));
            }

            // if this is a generic type, any existing types with the same structure
            // need to be constrained to have their corresponding generic parameters constrained
            // as well.
            if (vType.Type.IsGenericType)
            {
                // Unifies arguments position by position with every generic member already in the
                // set. For example, adding List<T> to a set holding List<int> constrains T with
                // int.
                foreach (ViperType itemType in itemSet)
                {
                    if (itemType.Type.IsGenericType)
                    {
                        if (vType.Type.Name != itemType.Type.Name)
                        {
                            throw new Exception(string.Format(Resources.Resource.IncompatibleTypes, vType, itemType));
                        }

                        Type[] vParams = vType.Type.GetGenericArguments();
                        Type[] iParams = itemType.Type.GetGenericArguments();
                        if (vParams.Length != iParams.Length)
                        {
                            throw new Exception(string.Format(Resources.Resource.IncompatibleNumberOfTypeArguments, iParams.Length, vParams.Length));
                        }

                        for (int i = 0; i < vParams.Length; i++)
                            AddConstraint(vType.Node, vParams[i], itemType.Node, iParams[i]);
                    }
                }
            }
        }

        void CreateNewTypeSetIfNeeded(ViperType t)
        {
            // Only generic parameters own type sets. Concrete types join one through AddToTypeSet.
            if (!t.Type.IsGenericParameter)
                return;
            if (!TypeSetIds.ContainsKey(t))
            {
                var setId = _newTypeSetId++;
                TypeSetIds.Add(t, setId);
                HashSet<ViperType> set = new HashSet<ViperType> { t }; ;
                TypeSets.Add(setId, set);
            }
        }

        void AddConstraint(ViperType t1, ViperType t2)
        {
            // Only a generic parameter can own the merge. The caller also calls with the arguments
            // swapped to cover the other side.
            if (!t1.Type.IsGenericParameter)
                return;

            CreateNewTypeSetIfNeeded(t1);

            var setId1 = TypeSetIds[t1];
            // Indexing throws KeyNotFoundException if TypeSetIds points at a removed set.
            _ = TypeSets[setId1];


            if (TypeSetIds.ContainsKey(t2))
            {
                var setId2 = TypeSetIds[t2];
                HashSet<ViperType> set2 = TypeSets[setId2];
                // If both are already in one set, there is no merge and no constraint is recorded.
                if (setId2 == setId1)
                    return;

                // Moves every member of the second set under the first id, then drops the second
                // set.
                foreach (ViperType t in set2)
                {
                    AddToTypeSet(t, setId1);
                }

                TypeSets.Remove(setId2);
            }
            else
            {
                AddToTypeSet(t2, setId1);
            }

            Constraints.Add(Tuple.Create(t1, t2));
        }

        /// <summary>
        /// Place constraint on source node such that it outputs a function returning the assigned destination input.
        /// The goal is to have it return a type compatible with the given input.
        /// </summary>
        /// <param name="srcType"></param>
        /// <param name="destType"></param>
        void AddConstraint(ViperNode srcNode, Type srcType, ViperNode destNode, Type destType)
        {
            try
            {
                if (srcType.IsGenericParameter || destType.IsGenericParameter)
                {
                    ViperType st = new ViperType(srcNode, srcType);
                    ViperType dt = new ViperType(destNode, destType);

                    // sets must match types
                    AddConstraint(st,dt);
                    // Called both ways because the first call does nothing when its first argument
                    // is not a generic parameter. When both are parameters, the second call finds
                    // one set and returns.
                    AddConstraint(dt,st); 
                }
                else if (srcType.IsGenericType || destType.IsGenericType)
                {
                    Type[] srcParams = srcType.GetGenericArguments();
                    Type[] destParams = destType.GetGenericArguments();
                    if (srcParams.Length != destParams.Length)
                    {
                        throw new Exception(string.Format(Resources.Resource.MismatchedNumberOfArguments, srcType.TypeStringDisplay(), destType.TypeStringDisplay()));
                    }

                    // GetGenericTypeDefinition below throws for a non-generic type, so this case
                    // stops here.
                    if (srcParams.Length == 0) 
                        return;

                    Type srcDef = srcType.GetGenericTypeDefinition();
                    Type destDef = destType.GetGenericTypeDefinition();

                    // Definitions are matched by Name only, e.g. List`1 against List`1.
                    if (srcDef.Name != destDef.Name)
                        throw new Exception(string.Format(Resources.Resource.TypeDefinitionDoesNotMatch, srcDef, destDef));

                    for (int i = 0; i < srcParams.Length; i++)
                    {
                        AddConstraint(srcNode, srcParams[i], destNode, destParams[i]);
                    }
                }
                else
                {
                    if (srcType.Name != destType.Name)
                        throw new Exception(string.Format(Resources.Resource.TypesDoNotMatch, srcType.TypeStringDisplay(), destType.TypeStringDisplay()));
                    // else no need to associate types
                }
            }
            catch(Exception)
            {
                // A tolerated mismatch adds no constraint, leaving both sides to resolve from
                // other connections.
                if (!ContinueOnError)
                    throw;
            }
        }

        void ConstrainFunctionOutput(ViperNode srcNode, ViperNode destNode, Type destType)
        {
            // in the destNode the input is just a thing
            // in srcNode it needs to be treated as function
            Queue<ViperNode> q = new();
            // The source subgraph is resolved first so that BuildGraphMethod below can resolve its
            // types. This shares the resolver's visited set.
            q.Enqueue(srcNode);
            ResolveNodesWithConnections(q);

            // Recomputes BestTypes and FinalTypes in the middle of resolution, from the
            // constraints gathered so far.
            MethodInfo srcGraphMethod = BuildGraphMethod(srcNode, true);

            Type newFuncType = srcGraphMethod.MethodInfoToFuncType();

            // Ties the function's return type back to the node's own value type so both resolve
            // together.
            AddConstraint(srcNode, srcGraphMethod.ReturnType, srcNode, srcNode.ValueTypeAugmentedOperator);
            // The destination slot expects the whole function, so the constraint is against the
            // Func type rather than the value type.
            AddConstraint(srcNode, newFuncType, destNode, destType);

            IEnumerable<Type> newTypes = srcGraphMethod.GetGenericParameters();

            foreach (Type t in newTypes)
            {
                // build new type sets for these so that Source nodes can see existing constraints
                CreateNewTypeSetIfNeeded(new ViperType(srcNode, t));
            }

            // add constraints based upon types of generic functions argument
            if (srcNode.Function.Arguments.Length > 0)
            {
                var argTypes = srcGraphMethod.GetParameters().Select(p => p.ParameterType).ToList();
                // Assumes the method's parameters line up one to one with Function.Arguments,
                // pairing argTypes[i] with Arguments[i].
                for (var i = 0; i < argTypes.Count; i++)
                {
                    var arg = srcNode.Function.Arguments[i];
                    AddConstraint(arg.Node, arg.OperatorType, srcNode, argTypes[i]);
                }
            }
        }

        void ResolveNodesWithConnections(Queue<ViperNode> queue)
        {
            while (queue.Count > 0)
            {
                ViperNode node = queue.Dequeue();

                try
                {
                    // The visited set is a field, so a node resolved during an earlier or nested
                    // call is skipped here too.
                    if (_visitedNodes.Contains(node))
                        continue;

                    _visitedNodes.Add(node);

                    // Sets for the node's own generic parameters must exist before any of its
                    // inputs are constrained against them.
                    foreach (Type paramType in node.ValueTypeAugmentedOperator.GetGenericParameters(node.ParameterTypesAugmentedOperator))
                    {
                        CreateNewTypeSetIfNeeded(new ViperType(node, paramType));
                    }

                    for (int i = 0; i < node.Inputs.Length; i++)
                    {
                        ViperConnection connection = node.Inputs[i];

                        if (connection == null)
                            continue;

                        // what is the source type from the source node?
                        Type srcType = connection.Source.Node.ValueTypeAugmentedOperator;

                        // what is the destination type at this slot?
                        Type destType = node.ParameterTypesAugmentedOperator[i];

                        ViperNode srcNode = connection.Source.Node;

                        // A connection not passed as a value hands the source over as a function,
                        // so its output is constrained as a Func.
                        if (!connection.AsValue)
                            ConstrainFunctionOutput(srcNode, node, destType);
                        else
                            AddConstraint(srcNode, srcType, node, destType);

                        // Walks upstream by queuing each source after its connection is
                        // constrained.
                        queue.Enqueue(srcNode);

                    }
                }
                catch (Exception e)
                {
                    // Wraps the error with the failing node. Nested calls from
                    // ConstrainFunctionOutput wrap again, so one failure can nest several of
                    // these.
                    throw new ViperTypeResolutionException(node, "", e);
                }
            }

            ValidateInvariants();
        }

        public void ValidateInvariants()
        {
        }

        void ComputeFinalTypes(bool renameFinalTypes = false)
        {
            // Rebuilt from the current sets on every call. Each set starts with one member and
            // only grows until removed, so no best type is null.
            BestTypes = TypeSets.ToDictionary(ts => ts.Key,
                                              ts => GetBestType(ts.Value));
            FinalTypes.Clear();
            foreach (KeyValuePair<int, ViperType> b in BestTypes)
            {
                // go ahead and create a final type for all the generic parameters
                // during this Viper Graph.  They need to remain constant through
                // type resolution
                if (b.Value.Type.IsGenericParameter)
                {
                    // A set whose best type is still a generic parameter keeps that parameter as
                    // its final type, so GetOrComputeFinalType never has to resolve it.
                    FinalTypes.Add(b.Key, b.Value.Type);
                }
            }

            if (renameFinalTypes)
            {
                // Renaming runs before concrete types are composed, so types built from these
                // parameters use the new names.
                UniquelyNameFinalTypeVariables();
            }

            foreach (var tsId in BestTypes.Keys)
                ComputeFinalType(tsId);
        }

        public void OutputDiagnostics()
        {
        }

    }
}
