/*
 * Lists five port kinds: input, two output variants, binding and messages.
 */
using Microsoft.Xna.Framework;

namespace ViperEngine
{
    public enum ViperPortType
    {
        Input,
        OutputValue,
        OutputFxn,
        Binding,
        Messages
    }
}
