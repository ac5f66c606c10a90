/*
 * Data-layer access to the store behind PersonifyDb.Tables, plus the order being checked out, kept
 * in the ASP.NET session. Cart queries and removals pass through IsCustomerItem, which decides
 * ownership by customer ids or, for guests, by anonymous id. Paying, or saving a zero-balance
 * order, needs a checkout order in the session; SaveCheckoutOrder then numbers it if new, takes
 * its rows out of the cart, leaves a summary under OrderProducts and clears the checkout order.
 */
using App.BO;
using Personify;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using TIMSS.API.ProductInfo;

namespace SL.Data
{
    public static class AppProvider
    {
        public static string stateAssociation;

        private static PersonifyDb Db
        {
            get { return PersonifyDb.Tables; }
        }

        // The order being checked out, held per session.
        public static EntireOrderSummaryParameters CheckoutOrder
        {
            // Needs a current HTTP context with session state; null when nothing is stored or the
            // value has another type.
            get { return HttpContext.Current.Session["CheckoutOrder"] as EntireOrderSummaryParameters; }
            set { HttpContext.Current.Session["CheckoutOrder"] = value; }
        }

        /// <summary>
        /// A guest (empty master id) owns rows with the same anonymous id, and a null anonymous id
        /// owns nothing; a customer owns rows by master and sub id, whatever their anonymous id.
        /// </summary>
        public static bool IsCustomerItem(WebShoppingCartItem item, string masterCustomerId, int subCustomerId, string anonymousUserId)
        {
            if (string.IsNullOrEmpty(masterCustomerId))
            {
                return anonymousUserId != null && item.AnonymousUserID == anonymousUserId;
            }
            return item.MasterCustomerId == masterCustomerId && item.SubCustomerId == subCustomerId;
        }

        // The middle arguments are passed as null by every caller and narrow nothing here.
        public static List<WebShoppingCartItem> GetShoppingCartItems(string masterCustomerId, int subCustomerId, string anonymousUserId = null, string productId = null, string subsystem = null, string workflowId = null, string shoppingGuid = null, string orderNo = null)
        {
            return Db.CartItems.Where(x => IsCustomerItem(x, masterCustomerId, subCustomerId, anonymousUserId) && (string.IsNullOrEmpty(orderNo) || x.OrderNumber == orderNo))
                .Select(PersonifyDb.Copy).ToList();
        }

        public static bool RemoveCartItems(string masterCustomerId, int subCustomerId, string anonymousUserId, Func<WebShoppingCartItem, bool> match)
        {
            return Db.CartItems.RemoveAll(x => IsCustomerItem(x, masterCustomerId, subCustomerId, anonymousUserId) && match(x)) > 0;
        }

        public static bool RemoveWebCartItems(string masterCustomerId, int subCustomerId, string webShoppingCartItemId)
        {
            // No anonymous id is passed, so an empty master id matches nothing.
            return RemoveCartItems(masterCustomerId, subCustomerId, null, x => x.WebShoppingCartItemId.ToString() == webShoppingCartItemId);
        }

        public static void UpdateMemberPriceForAnonymousUserID(string masterCustomerId, string price, long webShoppingCartItemId)
        {
            foreach (WebShoppingCartItem item in Db.CartItems.Where(x => x.WebShoppingCartItemId == webShoppingCartItemId && x.MasterCustomerId == masterCustomerId))
            {
                // Convert.ToDecimal parses the text with the current culture; only the row with
                // this id and master id changes.
                item.Price = Convert.ToDecimal(price);
            }
        }

        public static void UpdateMIDForAnonymousUserID(string masterCustomerId, string anonymousUserId)
        {
            // Hands a guest's rows with no master id to the customer as sub-customer 0; rows
            // already claimed are left alone.
            foreach (WebShoppingCartItem item in Db.CartItems.Where(x => x.MasterCustomerId == null && x.AnonymousUserID == anonymousUserId))
            {
                item.MasterCustomerId = masterCustomerId;
                item.SubCustomerId = 0;
            }
        }

        public static IProduct APIGetProductAdditionalDetail(long productId)
        {
            Shopping.Data.DataObjects.ProductParameters product = Db.Products.Find(x => x.ProductId == productId);
            return product == null ? null : new PersonifyProduct(product);
        }

        public static List<Membership> GetMemberships(string masterCustomerId, int subCustomerId, Func<Membership, bool> match)
        {
            return Db.Memberships.Where(x => x.MasterCustomerId == masterCustomerId && x.SubCustomerId == subCustomerId && match(x)).ToList();
        }

        public static List<Membership> GetFutureMemberships(string masterCustomerId, int subCustomerId, bool flag)
        {
            return GetMemberships(masterCustomerId, subCustomerId, x => x.BeginDate > DateTime.Now);
        }

        public static List<Membership> GetPastMemberships(string masterCustomerId, int subCustomerId, bool flag)
        {
            // With GetActiveMemberships, a membership whose BeginDate is not after its EndDate
            // falls into exactly one of future, active or past.
            return GetMemberships(masterCustomerId, subCustomerId, x => x.EndDate <= DateTime.Now);
        }

        public static List<SELECTOPTION> GetCodes(string type, string subtype)
        {
            return Db.Codes.Where(x => x.TYPE == type && x.SUBTYPE == subtype).ToList();
        }

        public static List<EmergencyContactInfo> GetEmergencyContacts(string masterCustomerId, int subCustomerId, string contactType)
        {
            return Db.EmergencyContacts.Where(x => x.MasterCustomerId == masterCustomerId && x.SubCustomerId == subCustomerId).ToList();
        }

        // "" gives the order being checked out; a number gives that saved order, which becomes the one being checked out.
        public static EntireOrderSummaryParameters APIGetOrderSummary(string orderNo)
        {
            if (!string.IsNullOrEmpty(orderNo))
            {
                // An unknown number leaves the session's checkout order null, which is then
                // returned.
                CheckoutOrder = Db.Orders.Find(x => x.OrderNumber == orderNo);
            }
            return CheckoutOrder;
        }

        public static MessageResult APIMyCartPayOrder(CreditCardParameters ccinfo, ValidationIssue[] vissues)
        {
            if (CheckoutOrder == null)
            {
                return new MessageResult { ErrorMessage = "There is no order to pay." };
            }
            string declined = CardProcessor.Decline(ccinfo.CardNumber, ccinfo.ExpirationMonth, ccinfo.ExpirationYear);
            // Saved only when Decline returns null; any text it returns becomes the error and the
            // checkout order stays.
            return declined != null ? new MessageResult { ErrorMessage = declined } : SaveCheckoutOrder();
        }

        public static MessageResult APISaveOrderIfZeroDollar()
        {
            if (CheckoutOrder == null || CheckoutOrder.OrderBalance > 0)
            {
                return new MessageResult { ErrorMessage = "The order has a balance to pay." };
            }
            return SaveCheckoutOrder();
        }

        private static MessageResult SaveCheckoutOrder()
        {
            EntireOrderSummaryParameters order = CheckoutOrder;
            string number = order.OrderNumber ?? "";
            if (number == "")
            {
                // A new order is numbered one above the highest stored number, e.g. 1003 after
                // 1002, and added to the orders; a loaded order keeps its number and is not added
                // again.
                order.OrderNumber = (Db.Orders.Max(x => long.Parse(x.OrderNumber)) + 1).ToString();
                Db.Orders.Add(order);
            }
            // Uses the number from before numbering, so a new order takes the customer's rows not
            // yet in any order and a loaded one the rows carrying its number, limited to products
            // in Details.
            List<WebShoppingCartItem> paid = Db.CartItems.Where(x => x.MasterCustomerId == order.MasterCustomerId && x.SubCustomerId == order.SubCustomerId
                && x.OrderNumber == number && order.Details.Any(d => d.ProductId == x.ProductId)).ToList();
            Db.CartItems.RemoveAll(paid.Contains);
            HttpContext.Current.Session["OrderProducts"] = new OrderSummary { OrderNumber = order.OrderNumber, Products = paid };
            // A second pay or save call now fails instead of saving twice.
            CheckoutOrder = null;
            return new MessageResult { Status = true };
        }
    }
}
