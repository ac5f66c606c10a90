using App.BO;
using Personify;
using SL.Data;
using Shopping.Data.DataObjects;
using System;
using System.Linq;

namespace Shopping.Data
{
    public static class AppProvider
    {
        public static ProductParameters APIGetProductDetail(long productId, string masterCustomerId, int subCustomerId)
        {
            ProductParameters row = PersonifyDb.Tables.Products.Find(x => x.ProductId == productId);
            if (row == null)
            {
                return null;
            }
            ProductParameters product = PersonifyDb.Copy(row);
            product.CustomerPrice = SL.Data.AppProvider.APIGetProductAdditionalDetail(productId).GetCustomerPrice(masterCustomerId, subCustomerId, null, false);
            return product;
        }

        // Takes a known coupon's amount off the order being checked out (never below zero); an unknown code changes nothing.
        public static TaxAndShippingResult APIApplyPromoCode(string promoCode)
        {
            EntireOrderSummaryParameters order = SL.Data.AppProvider.CheckoutOrder;
            if (order == null)
            {
                return null;
            }
            SELECTOPTION coupon = SL.Data.AppProvider.GetCodes("ORD", "COUPON").Find(x => x.VALUE == promoCode);
            if (coupon != null && !order.Coupons.Any(x => x.Code == promoCode))
            {
                order.Coupons.Add(new CouponDetails { Code = coupon.VALUE, Amount = coupon.AMOUNT });
                CountTotal(order);
            }
            return order;
        }

        // Takes a coupon back off the order being checked out; a code not on the order finds nothing.
        public static TaxAndShippingResult APIRemovePromoCode(string promoCode)
        {
            EntireOrderSummaryParameters order = SL.Data.AppProvider.CheckoutOrder;
            CouponDetails coupon = order == null ? null : order.Coupons.Find(x => x.Code == promoCode);
            if (coupon == null)
            {
                return null;
            }
            order.Coupons.Remove(coupon);
            CountTotal(order);
            return order;
        }

        // The order's total less its coupons, never below zero.
        private static void CountTotal(EntireOrderSummaryParameters order)
        {
            order.TotalAmountDue = Math.Max(0, order.SubTotal + order.ShippingAmount + order.TaxAmount - order.Coupons.Sum(x => x.Amount));
            order.OrderBalance = order.TotalAmountDue;
        }
    }
}
