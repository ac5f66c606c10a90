// Stand-in for Personify's product API (TIMSS.API.ProductInfo): a product of the tables stand-in, priced for a
// customer at the member price when the customer holds an active membership, else at the list price.
using SL.Business;
using Shopping.Data.DataObjects;

namespace TIMSS.API.ProductInfo
{
    public interface IProduct
    {
        decimal GetCustomerPrice(string masterCustomerId, int subCustomerId, string rateCode, bool flag);
    }

    public class PersonifyProduct : IProduct
    {
        private readonly ProductParameters product;

        public PersonifyProduct(ProductParameters product)
        {
            this.product = product;
        }

        public decimal GetCustomerPrice(string masterCustomerId, int subCustomerId, string rateCode, bool flag)
        {
            return BusinessLayer.GetActiveMemberships(masterCustomerId, subCustomerId, flag).Count > 0 ? product.MemberPrice : product.ListPrice;
        }
    }
}
