// Stand-in for Mono.Android: Android.Runtime (what the generated Resource designer and MainActivity name).
using System;

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        // On a device this loads the app's resource ids; the text device has no resources to number.
        public static void UpdateIdValues()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}
