/*
 * Derives type information for graph object models and writes it onto their sockets, and loads
 * graphs from files. A model is converted to a ViperGraph through the global context, the graph's
 * nodes are handed to a ViperGraphTypeResolver, and each resolved method signature is written back
 * as display and data type strings on the matching model node's slots. Most resolution failures
 * are logged into the model's error list instead of being thrown, so callers check that list or
 * the boolean results. Func types pass through the shared TypeRenamer, which callers may replace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ViperEngine.Resources;
using ViperEngine.Serialization;
using ViperEngine.Util;

namespace ViperEngine
{
    public static class ViperServices
    {
        /// <summary>
        /// Used by every call below that names a Func type; the default has no mappings, so "Func"
        /// stays "Func" until another renamer is assigned.
        /// </summary>
        public static ViperTypeRenamer TypeRenamer = ViperTypeRenamer.NoRenaming();

        public static GraphObjectModel RequestGraphFeedback(GraphObjectModel gom)
        {
            // Types and errors are written to the clone, which is returned; its error list is
            // cleared first so it carries only errors from this feedback pass.
            var gomClone = gom.Clone();
            gomClone.ClearErrorList();
            var vg = gomClone.GomToViperGraph(ViperContext.GlobalContext);
            UpdateGomFromViperGraph(gomClone, vg);

            return gomClone;
        }

        public static void UpdateGomFromViperGraph(GraphObjectModel gom, ViperGraph vg)
        {
            // A graph for which GraphHasBeenProcessed is true throws rather than being typed.
            if (vg.GraphHasBeenProcessed())
            {
                throw new Exception(
                    "UpdateGOMFromViperGraph::Received a transformed ViperGraph. Transformed graphs are not user facing.");
            }

            AddTypeInfoToGom(gom, vg);
        }

        private static ViperGraphTypeResolver PerformTypeResolve(GraphObjectModel gom, ViperGraph vg)
        {
            // Stays null when constructing the resolver throws; the failure is logged on the model
            // and AddTypeInfoToGom then returns without touching any node.
            ViperGraphTypeResolver vgtr = null;
            try
            {
                vgtr = new ViperGraphTypeResolver(vg.Nodes.ToList());
            }
            catch (Exception e)
            {
                gom.LogError(String.Format(Resource.GraphTypeResolutionFailed, e.Message));
            }

            return vgtr;
        }

        private static void AddTypeInfoToGom(GraphObjectModel gom, ViperGraph vg)
        {
            var vgtr = PerformTypeResolve(gom, vg);

            if (vgtr == null)
            {
                return;
            }

            var gomNodes = gom.Nodes;

            // Each graph node must have a model node with the same id, and a missing one throws,
            // ending the whole pass; a node whose types fail to resolve is only logged and
            // skipped, so later nodes still get types.
            foreach (var node in vg.Nodes)
            {
                Node gomNode;

                if (gomNodes.ContainsKey(node.Id))
                {
                    gomNode = gomNodes[node.Id];
                }
                else
                {
                    throw new Exception("AddTypeInfoToGOM:: Did not find a GOM node.");
                }

                System.Reflection.MethodInfo resolvedMi;
                try
                {
                    resolvedMi = vgtr.GetNodeWithResolvedTypes(node);
                }
                catch (Exception e)
                {
                    gom.LogError(String.Format(Resource.TypeResolverFailedAtNode, node.FullName, e.Message));
                    continue;
                }

                var resolvedInputTypes =
                    resolvedMi.GetParameters().Select(p => p.ParameterType).ToList();
                var resolvedReturnType = resolvedMi.ReturnType;
                Type resolvedFunctionOutputType = null;
                // Resolved only for nodes with a computed function; if this fails the node is
                // skipped entirely, so its input and value types are not written either.
                if (node.HasComputedFunction)
                {
                    try
                    {
                        resolvedFunctionOutputType = vgtr.GetNodeAsFunctionWithResolvedTypes(node);
                    }
                    catch (Exception e)
                    {
                        gom.LogError(String.Format(Resource.TypeResolverFailedAtNode, node.FullName, e.Message));
                        continue;
                    }
                }

                AddTypeInfoToNode(gomNode, resolvedInputTypes, resolvedReturnType, resolvedFunctionOutputType);
            }
        }

        /// <summary>
        /// Input slot i is matched to parameter i of the resolved signature; slots past the
        /// parameter count keep their input types, and slots without an input socket are passed
        /// over.
        /// </summary>
        private static void AddTypeInfoToNode(Node gomNode, List<Type> inputTypes, Type outputType,
            Type functionOutputType = null)
        {
            for (var i = 0; i < inputTypes.Count; i++)
            {
                var slot = gomNode.GetSlot(i);
                if (slot != null && slot.HasInputSocket())
                {
                    slot.GetInputSocket().SetDataTypeDisplay(inputTypes[i].TypeStringDisplay());
                    // Handle Func types as a generic rather than full type str.
                    if (inputTypes[i].Name.StartsWith("Func"))
                    {
                        slot.GetInputSocket().SetDataType(TypeRenamer.Rename("Func"));
                    }
                    else
                    {
                        slot.GetInputSocket().SetDataType(inputTypes[i].TypeString());
                    }
                }
            }

            // Output sockets are typed by slot category: Value slots get the resolved return type,
            // Function slots get the renamed "Func" data type, and slots of any other category are
            // left untouched.
            for (var i = 0; i < gomNode.GetSlotCount(); i++)
            {
                var slot = gomNode.GetSlot(i);

                if (slot != null && slot.HasOutputSocket())
                {
                    var socket = slot.GetOutputSocket();
                    if (slot.GetSlotCategory() == Slot.SlotCategories.Value)
                    {
                        // Primary data output slot
                        socket.SetDataTypeDisplay(outputType.TypeStringDisplay());
                        if (outputType.Name.StartsWith("Func"))
                        {
                            socket.SetDataType(TypeRenamer.Rename("Func"));
                        }
                        else
                        {
                            socket.SetDataType(outputType.TypeString());
                        }
                    }
                    else if (slot.GetSlotCategory().Equals(Slot.SlotCategories.Function))
                    {
                        // Output Function Slot
                        if (functionOutputType != null)
                        {
                            socket.SetDataTypeDisplay(functionOutputType.TypeStringDisplay());
                        }
                        else
                        {
                            // If the functionOutputType is null, then this slot should be unused
                            socket.SetDataTypeDisplay(TypeRenamer.Rename("Func"));
                        }

                        // Set outside the branch so a Function slot carries the renamed Func data
                        // type whether or not a function output type was resolved.
                        socket.SetDataType(TypeRenamer.Rename("Func"));
                    }
                }
            }
        }

        /// <summary>
        /// Reads only graph information into the model, with no extension check and no type
        /// feedback; returns false after logging when the file is missing or parsing throws.
        /// </summary>
        public static bool LoadGraphInfoFromFile(string filename, GraphObjectModel gom)
        {
            gom.ClearErrorList();

            if (!File.Exists(filename))
            {
                gom.LogError(Resource.FileNotFound);
                return false;
            }

            try
            {
                GomSerialization.LoadGraphInformationFromXml(System.Xml.Linq.XElement.Load(filename), gom);
            }
            catch (Exception e)
            {
                gom.LogError(String.Format(Resource.FailedToLoadGraph, e.Message));
                return false;
            }

            return true;
        }

        public static bool LoadGraphWithContext(string filename, GraphObjectModel gom, IOperatorContext context)
        {
            gom.ClearErrorList();
            if (!File.Exists(filename))
            {
                gom.LogError(Resource.FileNotFound);
                return false;
            }

            // Load and validate file ext
            string fileExt = Path.GetExtension(filename);
            // The comparison is exact and case-sensitive, so ".MAXTOOL" is rejected, as is a
            // package ".mcg" file.
            if (fileExt != ViperFileExtensions.Instance.ToolFileExt &&
                fileExt != ViperFileExtensions.Instance.CompoundFileExt)
            {
                gom.LogError(String.Format(Resource.InvalidFileExtension, fileExt));
                return false;
            }

            // Load the file and perform all error / warning checking on the loaded graph.
            try
            {
                // Any exception from reading, parsing or typing is logged and turns into false;
                // errors logged without an exception are caught by the count check after this
                // block.
                GraphXML xml = new GraphXML(filename);
                // Parse the xml into the gom
                GomSerialization.LoadGraphObjectModelFromXElement(gom, xml, context);
                // The feedback types the caller's model and logs its errors there, beside those
                // logged while parsing.
                UpdateGomFromViperGraph(gom, gom.GomToViperGraph(ViperContext.GlobalContext));
            }
            catch (Exception e)
            {
                gom.LogError(String.Format(Resource.FailedToLoadGraph, e.Message));
                return false;
            }

            // Errors logged while parsing or by the type feedback make the load fail even though
            // nothing was thrown.
            if (gom.GetErrorCount() > 0)
            {
                return false;
            }

            return true;
        }

        public static string[] GetAllOperatorIdentifiers()
        {
            // The keys of the global context's operator table, in that dictionary's enumeration
            // order.
            return ViperContext.GlobalContext.GetAllOps().Keys.ToArray();
        }

        /// <summary>
        /// Returns false when the identifier is unknown or any step throws; the exception is
        /// swallowed without being logged anywhere.
        /// </summary>
        public static bool UpdateGomNodeWithOp(Node node, string opIdentifier)
        {
            if (!ViperContext.GlobalContext.HasOp(opIdentifier))
            {
                return false;
            }

            try
            {
                var op = ViperContext.GlobalContext.GetOp(opIdentifier);
                node.UpdateGomNodeWithOp(op);
                var resolvedInputTypes =
                    op.InputPorts.Select(i => i.Type).ToList();
                var resolvedReturnType = op.GetReturnType();
                // Types come straight from the op's declared ports and return type without a
                // resolver pass, and no function output type is passed, so Function slots display
                // the renamed "Func".
                AddTypeInfoToNode(node, resolvedInputTypes, resolvedReturnType);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }
}
