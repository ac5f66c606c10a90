/*
 * Product row with list, member and per-customer prices; CustomerPrice is set when product details
 * are read.
 */
namespace Shopping.Data.DataObjects
{
    public class ProductParameters
    {
        public long ProductId { get; set; }
        public string ProductCode { get; set; }
        public string Description { get; set; }
        public decimal ListPrice { get; set; }
        public decimal MemberPrice { get; set; }
        public decimal CustomerPrice { get; set; }
    }
}
