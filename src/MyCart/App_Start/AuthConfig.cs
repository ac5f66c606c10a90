/*
 * Offers a static authentication setup hook whose empty body registers nothing and changes no
 * state.
 */
namespace MyCart
{
    public static class AuthConfig
    {
        public static void RegisterAuth()
        {
        }
    }
}
