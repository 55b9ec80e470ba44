// Stand-in for Plugin.Connectivity: a file imports the namespace but calls none of its members.
namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
    }
}
