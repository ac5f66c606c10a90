// Stand-in for System.Web.Optimization (Microsoft.AspNet.Web.Optimization, not served by NuGet here):
// BundleConfig registers no bundles, so a collection that holds nothing is all it needs.
namespace System.Web.Optimization
{
    public class BundleCollection
    {
    }

    public static class BundleTable
    {
        public static BundleCollection Bundles { get; } = new BundleCollection();
    }
}
