/*
 * Holds one customer's profile together with the cart, membership, address, code, answer and order
 * data used around checkout. APIGetUserInfoById returns it from the customer store, filling the
 * billing postal code and country from the bill-to address and the renewal and add-on flags from
 * the cart.
 */
using App.BO;
using SL.Data;
using System.Collections.Generic;

namespace SL.Business
{
    public class UserInfo
    {
        public string MasterCustomerId { get; set; }
        public int SubCustomerId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string LabelName { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string PrimaryPhone { get; set; }
        public string RecordType { get; set; }
        /// <summary>
        /// Left as stored when the customer has no bill-to address.
        /// </summary>
        public string BillingPostalcode { get; set; }
        public string BillingCountryCode { get; set; }
        public bool anonymous { get; set; }
        public string AnonymousUserID { get; set; }
        public string OrderNo { get; set; }
        public bool MembershipExists { get; set; }
        public bool RenewalExists { get; set; }
        /// <summary>
        /// True when a cart row already carries an order number and is not a RENEW row.
        /// </summary>
        public bool AddonExists { get; set; }
        public bool CartInfo_isMember { get; set; }
        public bool CartInfo_isJoin { get; set; }
        public bool CartInfo_isRenew { get; set; }
        public List<Membership> CurrentMemberships { get; set; }
        public List<Membership> FutureMemberships { get; set; }
        public List<Membership> PastMemberships { get; set; }
        public List<WebShoppingCartItem> CartItems { get; set; }
        public List<SELECTOPTION> ShippViaCodes { get; set; }
        public List<Address> Addresses { get; set; }
        public List<AdditionalOrderInfoList> Infos { get; set; }
        public List<AdditionalOrderInfoList> AdditionalInfo { get; set; }
        public List<EmergencyContactInfo> EmergencyContactInfos { get; set; }
        public List<CCInfo> CCTypes { get; set; }
        public EntireOrderSummaryParameters OrderSummary { get; set; }
    }
}
