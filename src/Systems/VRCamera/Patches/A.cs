/*
 * Declares class A with no members in this namespace.
 */
namespace Plugin.Systems.VRCamera.Patches
{
    class A { }
}
