/*
 * Signatures for calling a target's method with an argument array, either returning a value or
 * returning nothing.
 */
namespace Connectivity.Communication
{
    public delegate object MethodExecutor(object target, object[] parameters);

    public delegate void VoidMethodExecutor(object target, object[] parameters);

}
