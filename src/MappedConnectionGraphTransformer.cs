#region

using Autodesk.Sequences;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using ViperEngine.Resources;

#endregion

namespace ViperEngine
{
    /// <summary>
    /// The transforms the graph so that nodes that have mapped connections to them
    /// are replaced with nodes that create a map for their function, if it has one,
    /// and feed the outputted things which are output by the transformed node differently
    /// depending on if the outputting nodes were connected as a function or a value.
    /// </summary>
    /// 
    /// 
    /// Example connection
    /// 
    /// [ Float Array Producer ] --> [ Adder node ( mapped connection ) ] --> [ Added group: Float Array Output ]
    /// 
    /// becomes
    /// 
    /// [ Float Array Producer ] -->  
    ///                               [ Count of array ] -> [
    ///                                                      [Append to empty int array]
    ///                               [ Count of array ] -> [
    ///                                                   ->[ Minimum int array ] ->[ Range ] -> [ Map ] -> [ Adder node ] -> [ Output ]
    /// [ Passthrough: Create Ints ] -------------------------------------------------------------^
    public static class MappedConnectionGraphTransformer
    {
        /// <summary>
        /// Transforms the graph to support mapped nodes.
        /// </summary>
        /// <param name="graph">graph to transformed.</param>
        public static void TransformGraph(ViperGraph graph)
        {
            // Transformation walks from the root, so a graph without one cannot be processed.
            if (graph.RootNode == null)
            {
                throw new Exception(Resource.RootNodeIsNull);
            }

            foreach (var node in graph.RootNode.NodeTree)
            {
                try
                {
                    TransformNode(node, graph);
                }
                catch (Exception)
                {
                    // Wraps any failure with the node name; the inner exception is not kept.
                    throw new Exception("Failed to handle mapped conections on node:" + node.FullName);
                }
            }
        }

        private static void TransformNode(ViperNode node, ViperGraph graph)
        {
            if (!node.IsMapped)
            {
                // Non-mapped nodes are still marked, so later passes treat every node as plain.
                node.SetNotMapped();
                return;
            }
            // Mapping info and the function are read before SetNotMapped clears the state.
            var mapped = node.GetWhichArgumentsAreMapped();
            var function = node.Function;
            node.SetNotMapped();

            // find the count for creating the list of ints
            // that the mapped arguments will be mapped to.
            var minimumMapEmpty = new ViperNode(ViperContext.OpContext.GetOp("Int32EmptyArray"));
            minimumMapEmpty.SetNotMapped();

            var countOp = ViperContext.OpContext.GetOp("Count");
            var appendOp = ViperContext.OpContext.GetOp("Append");
            // Starts the chain at an empty int array; each mapped input appends its count, e.g.
            // inputs of length 5 and 3 give {5,3}.
            ViperNode appendNode = minimumMapEmpty;

            // get the size of each iarray things
            for (int i = 0; i < mapped.Length; ++i)
            {
                if (mapped[i])
                {
                    var srcNode = node.Inputs[i].Source.Node;
                    var countNode = new ViperNode(countOp);
                    var appendOpNode = new ViperNode(appendOp);
                    countNode.SetNotMapped();
                    appendOpNode.SetNotMapped();
                    countNode.ConnectValue(srcNode, 0);
                    appendOpNode.ConnectValue(appendNode, 0);
                    appendOpNode.ConnectValue(countNode, 1);
                    appendNode = appendOpNode;
                }
            }

            // find the minimum out of all the parameters that are mapped
            var minimumOp = new ViperNode(ViperContext.OpContext.GetOp("IntArrayMinimum"));
            minimumOp.SetNotMapped();
            // The shortest mapped array sets the iteration count, so {5,3} gives 3 and extra
            // elements are ignored.
            minimumOp.ConnectValue(appendNode, 0);

            // set up a range based on length
            var range = new ViperNode(ViperContext.OpContext.GetOp("Range"));
            range.SetNotMapped();
            range.ConnectValue(minimumOp, 0);

            // set up a mapping of ints with range
            var mapOp = new ViperNode(ViperContext.OpContext.GetOp("Map"));
            mapOp.SetNotMapped();
            mapOp.ConnectValue(range, 0);
            // This pass-through supplies the current index that each At node reads.
            var mapFunction = new ViperNode(ViperContext.OpContext.GetOp("Pass-through: Int32"));
            mapFunction.SetNotMapped();

            // connect mapping function
            var atOp = ViperContext.OpContext.GetOp("At");
            for (int i = 0; i < mapped.Length; ++i)
            {
                if (mapped[i])
                {
                    var srcNode = node.Inputs[i].Source.Node;
                    var atOpNode = new ViperNode(atOp);
                    atOpNode.SetNotMapped();
                    // Each mapped input is rewired to At(source, index), so the node now takes one
                    // element per call.
                    atOpNode.ConnectValue(srcNode, 0);
                    atOpNode.ConnectValue(mapFunction, 1);
                    node.ConnectValue(atOpNode, i);
                }
            }

            // connect map op and the mapping function that we set up to look
            // up the iarray things.
            mapOp.ConnectFunction(node, 1);

            var foundNodeAsFunction = false;
            // reconnect this nodes output connections.
            foreach (var n in graph.NodeTree)
            {
                // Consumers that pointed at the node are redirected to Map, which now produces the
                // array of results.
                for(int i = 0; i < n.Inputs.Length; ++i)
                {
                    var port = n.Inputs[i];
                    if (port != null && port.Source.Node == node)
                    {
                        if (port.AsValue)
                        {
                            // Passing true to ConnectValue replaces the existing connection on
                            // this port.
                            n.ConnectValue(mapOp, i, true);
                        }
                        else
                        {
                            //This should never happen if the resolver has worked correctly.
                            if(function == null)
                            {
                                throw new Exception("Mapped Connections: node is connected as a function but it didn't have one computed.");
                            }
                            n.ConnectFunction(mapOp, i);
                            foundNodeAsFunction = true;
                        }
                    }
                }
            }
            
            // change this nodes function to account for the incoming function from the map.
            var functionArgDictionary = new Dictionary<ViperNode, int>();
            
            // The node's function now takes only the index, argument 0, from the pass-through.
            functionArgDictionary.Add(mapFunction, 0);
            var newModelFunction = new ViperFunction(node, functionArgDictionary.ToList());
            node.ReplaceFunction(newModelFunction);


            // if we found this node as a function, we need to
            // still create a function for the input of the map...
            if (foundNodeAsFunction)
            {
                // Map is given the node's former function arguments so function-style consumers
                // still get the same parameters.
                var functionArgumentDictionary = new Dictionary<ViperNode, int>();
                foreach (var arg in function.Arguments)
                {
                    functionArgumentDictionary.Add(arg.Node, arg.ConnectionPoint.Port.Index);
                }
                var newMapFunction = new ViperFunction(mapOp, functionArgumentDictionary.ToList());
                mapOp.ReplaceFunction(newMapFunction);
            }
        }
    }
}
