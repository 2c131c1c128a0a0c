/*
 * Declares a parameterless void delegate type visible only inside this assembly.
 */
namespace AIR20H.Ui
{
    internal delegate void InvokeDelegate();
}
