// Stand-in for Microsoft.AppCenter.Analytics: files import the namespace but call none of its members.
namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
    }
}
