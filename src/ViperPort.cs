/*
 * Describes one named connection point on a ViperOp and works out its Type on each read by asking
 * that op, so it needs Op set first.
 */
using System;

namespace ViperEngine
{
    public class ViperPort
    {
        public string Name;
        public ViperPortType PortType;
        public int Index;
        public ViperOp Op;
        public Type Type
        {
            get
            {
                // Index is only used for Input ports; Binding reports the same return type as
                // OutputValue.
                switch (PortType)
                {
                    case ViperPortType.Input:
                        return Op.GetInputType(Index);
                    case ViperPortType.OutputValue:
                        return Op.GetReturnType();
                    case ViperPortType.OutputFxn:
                        return Op.GetFunctionType();
                    case ViperPortType.Binding:
                        return Op.GetReturnType();
                    default:
                        // Any other PortType value throws.
                        throw new Exception(Resources.Resource.UnrecognizedPortType);
                }
            }
        }
    }
}
