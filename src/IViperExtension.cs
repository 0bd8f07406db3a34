/*
 * Defines an extension with one parameterless method for registering its operators.
 */
namespace ViperEngine
{
    public interface IViperExtension
    {
        void RegisterOps();
    }
}
