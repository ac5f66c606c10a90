/*
 * Static business layer over the store behind PersonifyDb.Tables and the data-layer AppProvider:
 * it reads and edits a customer's cart, addresses, code lists and answers to per-product order
 * questions, and turns the open cart into an order. CreateOrderFromShoppingCart has to run before
 * paying or applying coupons, since it prices the cart rows not yet in an order and leaves the
 * result in the session through AppProvider.CheckoutOrder, where those calls read it. Cart calls
 * identify the owner by master and sub customer id, or by anonymous id when the master id is
 * empty.
 */
using App.BO;
using Personify;
using SL.Data;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web;

namespace SL.Business
{
    public static class BusinessLayer
    {
        private static PersonifyDb Db
        {
            get { return PersonifyDb.Tables; }
        }

        /// <summary>
        /// The setting and the encoded return address are joined with no separator, so LoginURL has
        /// to end where the value belongs; "/cart?step=2" is appended as %2fcart%3fstep%3d2.
        /// </summary>
        public static string GetLoginURL(string returnUrl)
        {
            return ConfigurationManager.AppSettings["LoginURL"] + HttpUtility.UrlEncode(returnUrl);
        }

        /// <summary>
        /// Returns null for an unknown customer. Otherwise billing postal code and country come
        /// from the first bill-to address, RenewalExists from any cart row with workflow RENEW, and
        /// AddonExists from any row that already carries an order number and is not a renewal.
        /// </summary>
        public static UserInfo APIGetUserInfoById(string masterCustomerId, int subCustomerId)
        {
            UserInfo user = Db.Customers.Find(x => x.MasterCustomerId == masterCustomerId && x.SubCustomerId == subCustomerId);
            if (user == null)
            {
                return null;
            }
            user = PersonifyDb.Copy(user);
            Address billTo = GetCustomerAddresses(masterCustomerId, subCustomerId).Find(x => x.BillToFlag);
            if (billTo != null)
            {
                user.BillingPostalcode = billTo.PostalCode;
                user.BillingCountryCode = billTo.CountryCode;
            }
            List<WebShoppingCartItem> items = AppProvider.GetShoppingCartItems(masterCustomerId, subCustomerId);
            user.RenewalExists = items.Any(x => x.WorkflowId == "RENEW");
            user.AddonExists = items.Any(x => x.OrderNumber != "" && x.WorkflowId != "RENEW");
            return user;
        }

        /// <summary>
        /// A membership ending exactly now is not active; GetPastMemberships counts it instead.
        /// </summary>
        public static List<Membership> GetActiveMemberships(string masterCustomerId, int subCustomerId, bool flag)
        {
            return AppProvider.GetMemberships(masterCustomerId, subCustomerId, x => x.BeginDate <= DateTime.Now && x.EndDate > DateTime.Now);
        }

        public static List<SELECTOPTION> GetCodes(string type, string subtype)
        {
            return AppProvider.GetCodes(type, subtype);
        }

        public static List<SELECTOPTION> GetAddressTypes()
        {
            return GetCodes("CUS", "ADDRESS_TYPE");
        }

        /// <summary>
        /// An empty or null orderNo returns all of the owner's rows; otherwise only rows carrying
        /// that order number.
        /// </summary>
        public static List<WebShoppingCartItem> GetWebShoppingCartItems(string masterCustomerId, int subCustomerId, string anonymousUserId, string orderNo)
        {
            return AppProvider.GetShoppingCartItems(masterCustomerId, subCustomerId, anonymousUserId, null, null, null, null, orderNo);
        }

        // The items for display: each holds, in SubCartItems, the items whose ParentProduct is its ProductCode.
        public static List<WebShoppingCartItem> GetWebShoppingCartItemsForView(string masterCustomerId, int subCustomerId, string anonymousUserId, string orderNo)
        {
            List<WebShoppingCartItem> items = GetWebShoppingCartItems(masterCustomerId, subCustomerId, anonymousUserId, orderNo);
            foreach (WebShoppingCartItem item in items)
            {
                // Every row, children included, gets its list: with row A coded M and row B whose
                // ParentProduct is M, A.SubCartItems is [B] and B's is empty.
                item.SubCartItems = items.Where(x => x.ParentProduct == item.ProductCode).ToList();
            }
            // Drops each row whose parent is in the same list, so in that example only A is
            // returned; a row whose parent is absent stays at the top level.
            return items.Where(x => !items.Any(p => p.ProductCode == x.ParentProduct)).ToList();
        }

        public static bool RemoveWebCartItems(string masterCustomerId, int subCustomerId, string anonymousUserId, long webShoppingCartItemId)
        {
            // True only when a row of this owner with that id was removed; another owner's id
            // removes nothing.
            return AppProvider.RemoveCartItems(masterCustomerId, subCustomerId, anonymousUserId, x => x.WebShoppingCartItemId == webShoppingCartItemId);
        }

        public static bool RemoveProductWebCartItems(string masterCustomerId, int subCustomerId, string anonymousUserId, string subsystem)
        {
            return AppProvider.RemoveCartItems(masterCustomerId, subCustomerId, anonymousUserId, x => x.Subsystem == subsystem);
        }

        public static bool UpdateCartItem(string masterCustomerId, int subCustomerId, string anonymousUserId, List<OrderedItems> items, string shipViaCode)
        {
            // Unlike GetShoppingCartItems, no Copy step is applied, and the changes below are made
            // on the rows Db.CartItems yields.
            List<WebShoppingCartItem> rows = Db.CartItems.Where(x => AppProvider.IsCustomerItem(x, masterCustomerId, subCustomerId, anonymousUserId)).ToList();
            foreach (WebShoppingCartItem row in rows)
            {
                // A null list, or a row it does not mention, keeps that row's quantity.
                OrderedItems ordered = items == null ? null : items.Find(x => x.WebShoppingCartItemId == row.WebShoppingCartItemId);
                if (ordered != null)
                {
                    row.Quantity = ordered.Quantity;
                }
                // The ship-via code goes to every owned row; null keeps each row's own code.
                row.ShipViaCode = shipViaCode ?? row.ShipViaCode;
            }
            // True whenever the owner has rows, even if no quantity matched.
            return rows.Count > 0;
        }

        public static List<Address> GetCustomerAddresses(string masterCustomerId, int subCustomerId)
        {
            return Db.Addresses.Where(x => x.MasterCustomerId == masterCustomerId && x.SubCustomerId == subCustomerId).ToList();
        }

        /// <summary>
        /// Makes one address the single default of one kind, ship-to when shipToFlag is true and
        /// bill-to otherwise, by setting it on that address and clearing it on the customer's
        /// others; the other kind is untouched. With addresses 5 and 7 and id "7", address 7 gets
        /// the flag and 5 loses it.
        /// </summary>
        public static bool ChangeDefaultAddress(string masterCustomerId, int subCustomerId, string customerAddressId, bool shipToFlag)
        {
            List<Address> addresses = GetCustomerAddresses(masterCustomerId, subCustomerId);
            // Ids are compared as text, so "07" matches nothing; on no match it returns false
            // before any flag changes.
            if (!addresses.Any(x => x.CustomerAddressId.ToString() == customerAddressId))
            {
                return false;
            }
            foreach (Address address in addresses)
            {
                bool chosen = address.CustomerAddressId.ToString() == customerAddressId;
                if (shipToFlag)
                {
                    address.ShipToFlag = chosen;
                }
                else
                {
                    address.BillToFlag = chosen;
                }
            }
            return true;
        }

        public static AddressStructure GetCustomerAddressStructures(string country)
        {
            return Db.AddressStructures.Find(x => x.CountryCode == country);
        }

        public static MessageResult AddAddress(long addressId, string masterCustomerId, int subCustomerId, string firstName, string lastName, string addressType,
            string address1, string address2, string address3, string address4, string city, string state, string country,
            string postalCode, bool shipToFlag, bool billToFlag, bool includeInWeb, string companyName, bool prefContactFlag, string comment)
        {
            AddressStructure structure = GetCustomerAddressStructures(country);
            string missing = string.IsNullOrWhiteSpace(address1) ? "Address line 1" : string.IsNullOrWhiteSpace(city) ? "City"
                : structure != null && structure.StateRequired && string.IsNullOrWhiteSpace(state) ? "State"
                : structure != null && structure.PostalCodeRequired && string.IsNullOrWhiteSpace(postalCode) ? "Postal code" : null;
            if (structure == null || missing != null)
            {
                return new MessageResult { ErrorMessage = structure == null ? "Addresses in this country are not supported." : missing + " is required." };
            }
            // Id 0 means a new address numbered one above the highest stored id, e.g. 13 after 12;
            // any other id must be one of this customer's addresses.
            Address address = addressId == 0
                ? new Address { CustomerAddressId = Db.Addresses.Max(x => x.CustomerAddressId) + 1, MasterCustomerId = masterCustomerId, SubCustomerId = subCustomerId }
                : GetCustomerAddresses(masterCustomerId, subCustomerId).Find(x => x.CustomerAddressId == addressId);
            if (address == null)
            {
                return new MessageResult { ErrorMessage = "This address is not the customer's." };
            }
            address.AddressTypeCode = addressType;
            address.CompanyName = companyName;
            address.Address1 = address1;
            address.Address2 = address2;
            address.Address3 = address3;
            address.Address4 = address4;
            address.City = city;
            address.State = state;
            address.CountryCode = country;
            address.PostalCode = postalCode;
            // Stored before the default flags are set, since ChangeDefaultAddress looks the
            // address up among the customer's.
            if (addressId == 0)
            {
                Db.Addresses.Add(address);
            }
            // A false flag leaves the existing defaults as they are.
            if (shipToFlag)
            {
                ChangeDefaultAddress(masterCustomerId, subCustomerId, address.CustomerAddressId.ToString(), true);
            }
            if (billToFlag)
            {
                ChangeDefaultAddress(masterCustomerId, subCustomerId, address.CustomerAddressId.ToString(), false);
            }
            return new MessageResult { Status = true };
        }

        public static List<CCInfo> GetCCTypes(ref string otherInfo)
        {
            return Db.CCTypes.ToList();
        }

        public static EntireOrderSummaryParameters APIGetOrderSummary(string orderNo)
        {
            return AppProvider.APIGetOrderSummary(orderNo);
        }

        // Builds the order being checked out from the cart items not yet in an order; the session ids and flag narrow nothing here.
        public static EntireOrderSummaryParameters CreateOrderFromShoppingCart(string masterCustomerId, int subCustomerId, string rateCode, string sessionId, string shoppingGuid,
            string createdBy, string changedBy, bool flag, string shippingId, string countryCode)
        {
            // Only rows with an empty order number and IsInOrder false are priced.
            List<WebShoppingCartItem> items = AppProvider.GetShoppingCartItems(masterCustomerId, subCustomerId).Where(x => x.OrderNumber == "" && !x.IsInOrder).ToList();
            List<SELECTOPTION> shipVia = GetCodes("ORD", "SHIP_VIA");
            // A shippingId found in the SHIP_VIA list wins; otherwise the first non-empty
            // ShipViaCode among the rows, or null, which then matches no charge.
            string shipViaCode = shipVia.Any(x => x.VALUE == shippingId) ? shippingId : items.Select(x => x.ShipViaCode).FirstOrDefault(x => !string.IsNullOrEmpty(x));
            // Lines are numbered from 1 in cart order, each amount being price times quantity,
            // e.g. 12.50 × 2 = 25.00.
            EntireOrderSummaryParameters order = new EntireOrderSummaryParameters
            {
                MasterCustomerId = masterCustomerId,
                SubCustomerId = subCustomerId,
                Details = items.Select((x, i) => new OrderDetailSummaryParameters
                {
                    ProductId = x.ProductId, ProductCode = x.ProductCode, ParentProduct = x.ParentProduct, OrderLineNumber = i + 1,
                    Description = x.Description, Quantity = x.Quantity, Amount = x.Price * x.Quantity, ProductClassCode = x.ProductClassCode
                }).ToList()
            };
            order.SubTotal = order.Details.Sum(x => x.Amount);
            // Shipping is charged once per order, as the summed AMOUNT of the chosen ship-via
            // entries, and only when some row is shippable.
            order.ShippingAmount = items.Any(x => x.ShippableFlag) ? shipVia.Where(x => x.VALUE == shipViaCode).Sum(x => x.AMOUNT) : 0;
            // The rate is the summed AMOUNT of TAX_RATE entries whose VALUE is the country code,
            // or 0 when none matches.
            decimal taxRate = GetCodes("ORD", "TAX_RATE").Where(x => x.VALUE == countryCode).Sum(x => x.AMOUNT);
            // Only taxable rows are taxed, rounded to cents: 25.00 at 0.08 gives 2.00; decimal
            // Math.Round sends halves to even.
            order.TaxAmount = Math.Round(items.Where(x => x.TaxableFlag).Sum(x => x.Price * x.Quantity) * taxRate, 2);
            order.TotalAmountDue = order.SubTotal + order.ShippingAmount + order.TaxAmount;
            order.OrderBalance = order.TotalAmountDue;
            order.ItemsCount = order.Details.Count;
            // Replaces any earlier checkout order in the session.
            AppProvider.CheckoutOrder = order;
            return order;
        }

        public static List<AdditionalOrderInfoList> GetAdditionalOrderInfo(string productId, string masterCustomerId, int subCustomerId)
        {
            List<AdditionalOrderInfoList> questions = Db.Questions.Where(x => x.productID == productId).Select(PersonifyDb.Copy).ToList();
            foreach (AdditionalOrderInfoList question in questions)
            {
                // The seed's reader leaves an empty option list on a question without options, which callers expect as none.
                question.AdditionalSubCodes = question.AdditionalSubCodes.Count > 0 ? question.AdditionalSubCodes : null;
                // The first answer found for this customer, question and product fills AnswerText,
                // IsAnswered and OrderNumber; AddAdditionalOrderInfo keeps at most one.
                AdditionalOrderInfoList answer = Db.Answers.Find(x => x.MasterCustomerId == masterCustomerId && x.SubCustomerId == subCustomerId && x.QuestionId == question.QuestionId && x.productID == productId);
                if (answer != null)
                {
                    question.AnswerText = answer.AnswerText;
                    question.IsAnswered = true;
                    question.OrderNumber = answer.OrderNumber;
                }
            }
            return questions;
        }

        public static void AddAdditionalOrderInfo(string masterCustomerId, int subCustomerId, long questionId, string optionDescription, long displayOrder,
            string code, string selectedSubCode, string answerText, string comment, long productId, string orderNo)
        {
            // Removing before adding keeps one answer per customer, question and product;
            // productId is turned into text to match productID.
            Db.Answers.RemoveAll(x => x.MasterCustomerId == masterCustomerId && x.SubCustomerId == subCustomerId && x.QuestionId == questionId && x.productID == productId.ToString());
            // The option code is read from the question row with this id.
            Db.Answers.Add(new AdditionalOrderInfoList
            {
                MasterCustomerId = masterCustomerId, SubCustomerId = subCustomerId, QuestionId = questionId, productID = productId.ToString(),
                OptionCode = Db.Questions.Find(x => x.QuestionId == questionId).OptionCode, OptionDescription = optionDescription,
                DisplayOrder = displayOrder, Code = code, AnswerText = answerText, IsAnswered = true, OrderNumber = orderNo
            });
        }

        public static void RemoveAdditionalOrderInfo(string masterCustomerId, int subCustomerId, string optionCode, string selectedSubCode)
        {
            // Removes this customer's answers with the option code for every product.
            Db.Answers.RemoveAll(x => x.MasterCustomerId == masterCustomerId && x.SubCustomerId == subCustomerId && x.OptionCode == optionCode);
        }

        public static void RemoveAdditionlInfoForProductID(string masterCustomerId, string productId)
        {
            // Matches on the master id only, so answers of every sub-customer under it go.
            Db.Answers.RemoveAll(x => x.MasterCustomerId == masterCustomerId && x.productID == productId);
        }

        // The customer's answers not yet in an order take the order number: those for one product, or all of them.
        public static void UpdateOrderNoToAdditionlInfo(string masterCustomerId, string subCustomerId, string orderNo, decimal orderLineNumber = 0, string productId = null)
        {
            // subCustomerId is compared as text, so "0" matches 0 but "00" does not; answers
            // already holding an order number keep it.
            foreach (AdditionalOrderInfoList answer in Db.Answers.Where(x => x.MasterCustomerId == masterCustomerId && x.SubCustomerId.ToString() == subCustomerId
                && string.IsNullOrEmpty(x.OrderNumber) && (productId == null || x.productID == productId)))
            {
                answer.OrderNumber = orderNo;
            }
        }
    }
}
