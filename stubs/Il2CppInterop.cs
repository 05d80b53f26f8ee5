// Stand-in for Il2CppInterop: only the namespace that Plugin.cs imports.
namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
    }
}
