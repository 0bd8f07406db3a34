/*
 * Declares a marker attribute that can be applied only to methods.
 */
using System;

namespace ViperEngine
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ControlFlowOperator : Attribute { }
}
