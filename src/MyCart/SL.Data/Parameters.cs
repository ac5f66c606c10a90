/*
 * Result and order shapes passed between the data and business layers.
 * EntireOrderSummaryParameters extends TaxAndShippingResult, so the coupon calls can return the
 * checkout order itself as its updated totals.
 */
using System.Collections.Generic;

namespace SL.Data
{
    /// <summary>
    /// Status is true on success; failures leave it false and set ErrorMessage.
    /// </summary>
    public class MessageResult
    {
        public bool Status { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class CouponDetails
    {
        public string Code { get; set; }
        public decimal Amount { get; set; }
    }

    public class TaxAndShippingResult
    {
        public decimal SubTotal { get; set; }
        public decimal ShippingAmount { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal TotalAmountDue { get; set; }
        /// <summary>
        /// Starts as an empty list, so coupons can be added without a null check.
        /// </summary>
        public List<CouponDetails> Coupons { get; set; } = new List<CouponDetails>();
    }

    public class EntireOrderSummaryParameters : TaxAndShippingResult
    {
        public string OrderNumber { get; set; }
        public string MasterCustomerId { get; set; }
        public int SubCustomerId { get; set; }
        public List<OrderDetailSummaryParameters> Details { get; set; }
        public int ItemsCount { get; set; }
        /// <summary>
        /// Set equal to TotalAmountDue whenever totals are computed; a zero-balance save needs it
        /// at zero or less.
        /// </summary>
        public decimal OrderBalance { get; set; }
        public string strAssociation { get; set; }
    }

    public class OrderDetailSummaryParameters
    {
        public long ProductId { get; set; }
        public string ProductCode { get; set; }
        public string ParentProduct { get; set; }
        /// <summary>
        /// Numbered from 1 upward in cart order when an order is built.
        /// </summary>
        public decimal OrderLineNumber { get; set; }
        public string Description { get; set; }
        public int Quantity { get; set; }
        public decimal Amount { get; set; }
        public string ProductClassCode { get; set; }
        public bool IsInCart { get; set; }
    }

    public class CreditCardParameters
    {
        public string CardType { get; set; }
        public string CardNumber { get; set; }
        public int ExpirationMonth { get; set; }
        public int ExpirationYear { get; set; }
        public string NameOnCard { get; set; }
        public bool IsCardSelected { get; set; }
    }

    public class ValidationIssue
    {
        public string Message { get; set; }
    }
}
