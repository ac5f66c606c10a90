/*
 * Plain data types shared by the cart, address, code-list, membership and order-question logic,
 * holding values without behaviour of their own. The other layers filter lists of them in memory
 * by customer keys, and the SELECTOPTION code lists supply the shipping, tax and coupon amounts
 * used when an order is priced.
 */
using System;
using System.Collections.Generic;

namespace App.BO
{
    /// <summary>
    /// One cart row, owned by a customer through MasterCustomerId and SubCustomerId or by a guest
    /// through AnonymousUserID.
    /// </summary>
    public class WebShoppingCartItem
    {
        public long WebShoppingCartItemId { get; set; }
        public string MasterCustomerId { get; set; }
        public int SubCustomerId { get; set; }
        public string AnonymousUserID { get; set; }
        public long ProductId { get; set; }
        public string ProductCode { get; set; }
        /// <summary>
        /// Holds another row's ProductCode when this row belongs under it; the cart view nests such
        /// rows in that row's SubCartItems.
        /// </summary>
        public string ParentProduct { get; set; }
        public string Description { get; set; }
        public int Quantity { get; set; }
        public decimal Price { get; set; }
        /// <summary>
        /// Starts as an empty string, the value order building tests for a row not yet in an order.
        /// </summary>
        public string OrderNumber { get; set; } = "";
        public decimal OrderLineNumber { get; set; }
        public bool IsInOrder { get; set; }
        public string Subsystem { get; set; }
        public string ProductTypeCode { get; set; }
        public string ProductClassCode { get; set; }
        public string WorkflowId { get; set; }
        public bool ShippableFlag { get; set; }
        public bool TaxableFlag { get; set; }
        public bool AllowBillMeFlag { get; set; }
        public string ShipViaCode { get; set; }
        /// <summary>
        /// Filled only when the cart is read for display.
        /// </summary>
        public List<WebShoppingCartItem> SubCartItems { get; set; }
    }

    /// <summary>
    /// One code-list entry, picked by TYPE and SUBTYPE and matched on VALUE; AMOUNT holds what the
    /// ship-via, tax-rate and coupon lists contribute, such as a coupon's 5.00 off.
    /// </summary>
    public class SELECTOPTION
    {
        public string TEXT { get; set; }
        public string VALUE { get; set; }
        public string SELECTED { get; set; }
        public string TYPE { get; set; }
        public string SUBTYPE { get; set; }
        public decimal AMOUNT { get; set; }
    }

    public class Address
    {
        public long CustomerAddressId { get; set; }
        public string MasterCustomerId { get; set; }
        public int SubCustomerId { get; set; }
        public string AddressTypeCode { get; set; }
        public string CompanyName { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string Address3 { get; set; }
        public string Address4 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string PostalCode { get; set; }
        public string CountryCode { get; set; }
        public bool ShipToFlag { get; set; }
        public bool BillToFlag { get; set; }
    }

    /// <summary>
    /// AddAddress refuses a country with no entry here and asks for state or postal code only when
    /// the matching flag is true.
    /// </summary>
    public class AddressStructure
    {
        public string CountryCode { get; set; }
        public bool StateRequired { get; set; }
        public bool PostalCodeRequired { get; set; }
        public List<SELECTOPTION> States { get; set; }
    }

    /// <summary>
    /// Serves both as a question about a product and as a stored answer, keyed by customer,
    /// QuestionId and productID.
    /// </summary>
    public class AdditionalOrderInfoList
    {
        public long QuestionId { get; set; }
        public string productID { get; set; }
        public string Code { get; set; }
        public string OptionCode { get; set; }
        public string OptionDescription { get; set; }
        public string OptionType { get; set; }
        public long DisplayOrder { get; set; }
        public bool IsRequired { get; set; }
        public List<AdditionalSubCode> AdditionalSubCodes { get; set; }
        public string AnswerText { get; set; }
        public bool IsAnswered { get; set; }
        public string MasterCustomerId { get; set; }
        public int SubCustomerId { get; set; }
        public string OrderNumber { get; set; }
    }

    public class AdditionalSubCode
    {
        public string OptionCode { get; set; }
        public string OptionDescription { get; set; }
    }

    public class AdditionalInfo
    {
        public int index1 { get; set; }
        public int index2 { get; set; }
        public string value { get; set; }
        public string SelectedSubCode { get; set; }
        public long QuestionId { get; set; }
        public string comment { get; set; }
    }

    public class OrderedItems
    {
        public long WebShoppingCartItemId { get; set; }
        public int Quantity { get; set; }
    }

    public class CCInfo
    {
        public string CardTypeCode { get; set; }
        public string Description { get; set; }
    }

    public class OrderSummary
    {
        public string OrderNumber { get; set; }
        public List<WebShoppingCartItem> Products { get; set; }
    }

    /// <summary>
    /// Current while BeginDate &lt;= now &lt; EndDate, future before BeginDate, past from EndDate
    /// on.
    /// </summary>
    public class Membership
    {
        public string MasterCustomerId { get; set; }
        public int SubCustomerId { get; set; }
        public string ProductCode { get; set; }
        public DateTime BeginDate { get; set; }
        public DateTime EndDate { get; set; }
    }

    public class EmergencyContactInfo
    {
        public string MasterCustomerId { get; set; }
        public int SubCustomerId { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
    }
}
