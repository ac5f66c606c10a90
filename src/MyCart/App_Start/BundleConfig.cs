/*
 * Takes a bundle collection to register into but adds nothing, so the collection is left
 * unchanged.
 */
using System.Web;
using System.Web.Optimization;

namespace MyCart
{
    public class BundleConfig
    {
        public static void RegisterBundles(BundleCollection bundles)
        {
        }
    }
}
