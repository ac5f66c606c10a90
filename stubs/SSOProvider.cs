// Stand-in for PersonifyConnector's single sign-on service: a customer token is the Base64 of
// "MasterCustomerId|SubCustomerId"; nothing is encrypted and no server is asked.
using System;
using System.Text;

namespace PersonifyConnector
{
    public static class SSOProvider
    {
        public static string CustomerTokenDecrypt(string customerToken)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(customerToken));
            }
            catch (FormatException)
            {
                return "";
            }
        }

        public static string TIMSSCustomerIdentifierGet(string token)
        {
            string[] vals = token.Split('|');
            short subCustomerId;
            return vals.Length == 2 && vals[0].Length > 0 && short.TryParse(vals[1], out subCustomerId) ? token : "";
        }
    }
}
