using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Sequences;
using ViperEngine.Util;

namespace ViperEngine
{
    /// <summary>
    /// Resolves the concrete MethodInfo of each node and stores it in the shared dictionary, which
    /// also acts as the visited set for the whole graph walk.
    /// </summary>
    public static class ViperNodeTypeResolver
    {
        public static void Resolve(ViperNode node, Dictionary<ViperNode, MethodInfo> nodeToResolvedMethodInfo)
        {
            //
            //  Verify we have already processed ourselves for mapped connections.  Necessity being the mother of invention,
            //  we will never use the previously mentioned mapped types in our resolution as they are often not concrete both
            //  on the incoming, and outgoing side.
            //
            if (!node.GetMappedConnectionsResolved())
            {
                throw new Exception("ViperNodeTypeResolver::Resolve:the node we are resolving has been processed for mapped connections.");
            }

            //
            //  Recursion protection.  Two nodes pointing to each other want to be visited multiple times.
            //
            if (nodeToResolvedMethodInfo.ContainsKey(node))
            {
                // A node already in the dictionary is not resolved again. This also stops two
                // nodes that feed each other from recursing forever.
                return;
            }

            var connections = node.Inputs;

            //
            //  Short circuit straightforward types
            //
            if (connections.All(i => i == null))
            {
                // With nothing wired in, there is nothing to unify against, so the raw operator is
                // stored unchanged.
                nodeToResolvedMethodInfo.Add(node, node.MethodInfoRawOperator);
                return;
            }

            //
            //  Create vacant auto types for our argument-types
            //
            var vacantFuncType = Util.Util.GetFuncTypeFromArgCount(connections.Length);
            // argTypes is indexed the same way as node.Inputs, so position i always describes
            // input i.
            var argTypes = new Type[connections.Length];
            for (var i = 0; i < connections.Length; i++)
            {
                if (connections[i] != null)
                {
                    switch (connections[i].Source.Port.PortType)
                    {
                        //
                        //  Collect up the method-info from connected nodes
                        //
                        case ViperPortType.OutputValue:
                        {
                            //
                            //  Recurse out comming connected nodes
                            //
                            var sourceNode = connections[i].Source.Node;
                            // The source node must be resolved first, because the dictionary
                            // lookup on the next line would otherwise fail to find it.
                            MappedConnectionsResolver.ResolveNodesMappedConnections(sourceNode, nodeToResolvedMethodInfo);

                            var mi = Util.Util.GetNodesMethodInfoWithMapping(nodeToResolvedMethodInfo[sourceNode], sourceNode);
                            argTypes[i] = mi.ReturnType;
                            if (argTypes[i].IsGenericParameter)
                            {
                                // A still-generic return type is replaced by the placeholder at
                                // the same position of the vacant Func type built from the input
                                // count. Unconnected inputs below use the same placeholders.
                                argTypes[i] = vacantFuncType.GetGenericArguments()[i];
                            }
                        }
                        break;

                        //
                        //  Dig up the type from any funcs this connection is targeting
                        //
                        default:
                        {
                            //
                            //  Figure out what input is being connected too.
                            //
                            var funcTarget = connections[i].Source.Node.ComputeOrGetFunction();

                            //
                            //  Collect up the func arguments of the target.
                            //
                            var funcArgTypes = new List<Type>();
                            // Each argument of the target function adds one parameter type, in
                            // argument order. That type is read from the connected node's
                            // parameter at the connection's port index.
                            foreach (var arg in funcTarget.Arguments)
                            {
                                //
                                //  Recurse
                                //
                                var argNode = arg.ConnectionPoint.Node;
                                MappedConnectionsResolver.ResolveNodesMappedConnections(argNode, nodeToResolvedMethodInfo);

                                //
                                //  Get the args for this connected function.
                                //
                                var argNodeParameterTypes = Util.Util.GetNodesMethodInfoWithMapping(nodeToResolvedMethodInfo[argNode], argNode)
                                    .GetParameters()
                                    .Select(p => p.ParameterType)
                                    .ToArray();
                                
                                //
                                //  Create a type
                                //
                                funcArgTypes.Add(argNodeParameterTypes[arg.ConnectionPoint.Port.Index]);
                            }
                            //
                            //  Create a type for our targeted func connections type
                            //
                            var funcNode = funcTarget.Node;
                            // The function node itself is resolved too, since its return type
                            // becomes the Func's return type.
                            MappedConnectionsResolver.ResolveNodesMappedConnections(funcNode, nodeToResolvedMethodInfo);
                            var funcMi = Util.Util.GetNodesMethodInfoWithMapping(nodeToResolvedMethodInfo[funcNode], funcNode);

                            // For example, arguments of int and float with a bool return give a
                            // Func type taking int and float and returning bool.
                            argTypes[i] = Util.Util.MakeFuncType(funcMi.ReturnType, funcArgTypes);
                        }
                        break;
                    }
                }
                //
                //  Not connected.
                //
                else
                {
                    argTypes[i] = vacantFuncType.GetGenericArguments()[i];
                }
            }

            if (node.MethodInfoRawOperator != null)
            {
                if (node.IsMapped)
                {
                    //
                    //  This node has mapped connections.  Mapped inputs arrive as arrays, so resolve against their element type.
                    //
                    var isMapped = node.GetWhichArgumentsAreMapped();
                    for (var i = 0; i < isMapped.Length; i++)
                    {
                        if (!isMapped[i]) continue;

                        // A mapped input must carry an IArray type; anything else stops resolution
                        // with an exception.
                        if (!ImmutableArray.IsTypeIArray(argTypes[i]))
                        {
                            throw new Exception("ViperNodeTypeResolver::Resolve: Incoming connections is marked as mapped but type is not an array.");
                        }
                        // Unification runs on the element type, since the mapped operator is
                        // applied per element.
                        var actualType = ImmutableArray.GetIArrayType(argTypes[i]);
                        argTypes[i] = actualType;
                    }
                }

                try
                {
                    var unifier = new TypeUnifier();
                    var resolvedMethodForNode = unifier.UnifyMethod(node, node.MethodInfoRawOperator, argTypes);
                    nodeToResolvedMethodInfo.Add(node, resolvedMethodForNode);
                }
                catch (Exception)
                {
                    // Any exception from unification is swallowed, and the raw operator is stored
                    // so later lookups on this node still succeed.
                    nodeToResolvedMethodInfo.Add(node, node.MethodInfoRawOperator);
                }

            }
        }
    }
}
