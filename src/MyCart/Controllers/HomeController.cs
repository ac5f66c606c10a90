/*
 * Serves the shopping-cart pages and the JSON endpoints behind them: cart display, item removal
 * and update, addresses, tax and order summary, payment or zero-dollar save, confirmation, coupons
 * and the per-product additional questions. Most actions work from a List<UserInfo> kept in
 * Session["users"] and read or write its first entry. Cart creates that entry for anonymous
 * shoppers from the AID cookie when no signed-in user is present. GetCartData loads the cart,
 * shipping codes and addresses into the entry and copies the items to Session["CartItem"], which
 * GetOrderAdditionalInfos and GetAdditionalInfo read later. GetTax then builds or fetches the
 * order summary, and Payment or SaveOrder fetch the order named by the entry's OrderNo and pay it
 * or save it.
 */
using App.BO;

using SL.Business;
using SL.Data;

using TIMSS.API.ProductInfo;

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;

namespace MyCart.Controllers
{
    /// <summary>
    /// Output caching is off and responses carry no-store, so each request runs the action again
    /// and sees the current session cart.
    /// </summary>
    [OutputCache(NoStore = true, Duration = 0, VaryByParam = "None")]
    public class HomeController : Controller
    {
        /// <summary>
        /// Plain not-found view; it reads no session state.
        /// </summary>
        public ActionResult page404()
        {
            return View();
        }
        
        /// <summary>
        /// Entry page: a shopper who already has a session user goes straight to Cart, carrying
        /// orderno along when the query string has one; anyone else gets the landing view.
        /// </summary>
        [LoggingFilter]
        public ActionResult Index()
        {
            // Only the first entry of the session list is checked here.
            int index = 0; //for single user 
            List<UserInfo> users = Session["users"] as List<UserInfo>;

            if (users != null && users.Count > index && users[index] != null)
            {
                // Any value of f, even an empty one, drops the remembered Session["OrderNumber"]
                // before the redirect.
                if (Request["f"] != null)
                {
                    System.Web.HttpContext.Current.Session["OrderNumber"] = null;
                }
                // With no orderno the route values are null, so the Cart URL gets no query string;
                // with orderno=123 the URL carries orderno=123.
                return RedirectToAction("Cart", "Home", !string.IsNullOrEmpty(Request["orderno"]) ? new { orderno = Request["orderno"] } : null);
            }
            else
            {

                if (users != null && users.Count > 0 && users[0] != null && users[0].RecordType == "C")
                {
                    System.Web.HttpContext.Current.Session.Clear();
                    System.Web.HttpContext.Current.Session.Abandon();
                    Response.Redirect("/Account");
                }
            }

                return View();
        }

        /// <summary>
        /// Clears buffered output and sets cross-origin headers that let a page from any origin
        /// call the action with the listed headers and methods; Access-Control-Max-Age tells
        /// browsers how many seconds to reuse the preflight answer.
        /// </summary>
        private void CORS()
        {
            Response.Clear();
            Response.ContentType = "application/javascript";
            Response.AppendHeader("Access-Control-Allow-Origin", "*");
            Response.AppendHeader("Access-Control-Allow-Headers", "content-type, Encoding, authorization, XMLHttpRequest");
            Response.AppendHeader("Access-Control-Allow-Methods", "POST,GET,OPTIONS");
            Response.AppendHeader("Access-Control-Max-Age", "1728000");
        }

        public ActionResult Logout()
        {
            CORS();

            // Response.Cookies[name] adds a cookie of that name to the response when it is absent,
            // so each cookie the browser sent goes back dated a day in the past and the browser
            // discards it.
            string[] myCookies = Request.Cookies.AllKeys;
            foreach (string cookie in myCookies)
            {
                Response.Cookies[cookie].Expires = DateTime.Now.AddDays(-1);
            }

            // Clear empties the session at once; Abandon ends it after the request, so the next
            // request starts a fresh session with no Session["users"].
            Session.Clear();
            Session.Abandon();

            return View();
        }

        /// <summary>
        /// Builds the cart page for the session user, or sets one up first. An orderno without a
        /// session goes through Index, and an AID cookie without ct makes an anonymous shopper. A
        /// ct parameter with no signed-in name restarts through Index, carrying ct.
        /// </summary>
        public ActionResult Cart()
        {
            string OrderNo = null;
            if (!string.IsNullOrEmpty(Request["orderno"]))
            {
                OrderNo = Request["orderno"].ToString();
            }
            // With an orderno but no session user the request goes to Index with orderno kept in
            // the URL; Index shows the landing view because no user exists yet.
            if (!string.IsNullOrEmpty(OrderNo) && Session["users"] == null)
            {
                return RedirectToAction("Index", "Home", new { orderno = OrderNo });
            }
            // ct is remembered in the session; its presence further down switches on re-pricing of
            // every cart item.
            if (!string.IsNullOrEmpty(Request["ct"]))
            {
                Session["ct"] = Request["ct"].ToString();
            }

            if (Session["users"] == null)
            {
                // The AID cookie value becomes both ShoppingGUID and the anonymous user id, so
                // cart lookups for this shopper go by that id rather than by customer id. A ct
                // parameter skips this branch even when the cookie exists.
                if (Request.Cookies["AID"] != null && string.IsNullOrEmpty(Request["ct"]))
                {
                    Session["ShoppingGUID"] = Request.Cookies["AID"].Value;
                    UserInfo _info = new UserInfo();
                    _info.anonymous = true;
                    _info.AnonymousUserID = Session["ShoppingGUID"].ToString();
                    List<UserInfo> _userInfo = new List<UserInfo>();
                    _userInfo.Add(_info);
                    Session["users"] = _userInfo;
                }
                else
                {

                    // Without a cookie there is no cart owner, so the shopper goes to Index, with
                    // ct kept when it was given.
                    if (string.IsNullOrEmpty(Request["ct"]))
                    {
                        return RedirectToAction("Index", "Home");
                    }
                    else
                    {
                        return RedirectToAction("Index", "Home", new { ct = Request["ct"].ToString() });
                    }
                }
            }
            List<UserInfo> users = (List<UserInfo>)Session["users"];
            // An orderno from the query replaces the stored one; without it the earlier OrderNo
            // stays, so later Cart calls keep targeting the same order.
            users[0].OrderNo = OrderNo ?? users[0].OrderNo;

            // A session user with no UserName, such as an anonymous one from an earlier request,
            // combined with ct is dropped from the session; Index then finds no user and shows the
            // landing view.
            if (users[0] != null && string.IsNullOrEmpty(users[0].UserName) && !string.IsNullOrEmpty(Request["ct"]))
            {
                Session["users"] = null;
                return RedirectToAction("Index", "Home", new { ct = Request["ct"].ToString() });
            }

            // CurrentMemberships becomes a comma list of membership product codes followed by cart
            // product ids: codes M1, M2 and cart ids 101, 102 give "M1,M2,101,102"; with no
            // memberships it is just "101,102".
            if (users[0] != null && users[0].CurrentMemberships != null)
            {
                ViewBag.CurrentMemberships = string.Join(",", users[0].CurrentMemberships.Select(x => x.ProductCode));
            } else
            {
                ViewBag.CurrentMemberships = "";
            }
            // These product ids come from the CartItems already in the session, read before the
            // refresh below, so a first visit with no stored items adds none.
            if (users[0].CartItems != null && users[0].CartItems.Count > 0)
            {
                string sProducts = string.Join(",", users[0].CartItems.Select(x => x.ProductId));
                if (!string.IsNullOrEmpty(sProducts))
                {
                    if(!string.IsNullOrEmpty(ViewBag.CurrentMemberships))
                    {
                        ViewBag.CurrentMemberships += ",";
                    }
                    ViewBag.CurrentMemberships += sProducts;
                }
            }
            // Reloads the cart from storage with the possibly updated OrderNo; every later check
            // uses this fresh list.
            users[0].CartItems = AppProvider.GetShoppingCartItems(users[0].MasterCustomerId, users[0].SubCustomerId, users[0].AnonymousUserID, null, null, null, null, users[0].OrderNo).ToList();
            // True unless some item forbids bill-me; an empty cart gives true because Any finds
            // nothing.
            bool BillToAccountFlag = !users[0].CartItems.Any(x => x.AllowBillMeFlag == false);
            bool hasShippingItem = users[0].CartItems.Any(x => x.ShippableFlag == true);
            ViewBag.ShippableFlag = hasShippingItem;
            // With ct set, each item with a positive ProductId is re-priced for the customer. An
            // item whose product details no longer come back is removed, and after any removal the
            // action redirects to itself. Example: three items where the second has no details
            // give one removal and one redirect, and the next pass re-prices the remaining two.
            if (Session["ct"] != null)
            {
                bool isDeleted = false;
                foreach (WebShoppingCartItem cartItem in users[0].CartItems)
                {
                    if (cartItem.ProductId > 0)
                    {
                        TIMSS.API.ProductInfo.IProduct product = SL.Data.AppProvider.APIGetProductAdditionalDetail(cartItem.ProductId);
                        if (product == null)
                        {
                            AppProvider.RemoveWebCartItems(users[0].MasterCustomerId, users[0].SubCustomerId, cartItem.WebShoppingCartItemId.ToString());
                            isDeleted = true;
                        }
                        else
                        {
                            decimal tempprice = product.GetCustomerPrice(users[0].MasterCustomerId, users[0].SubCustomerId, null, false);
                            AppProvider.UpdateMemberPriceForAnonymousUserID(users[0].MasterCustomerId, tempprice.ToString(), cartItem.WebShoppingCartItemId);
                        }
                    }
                }
                if (isDeleted)
                {
                    return RedirectToAction("Cart");
                }
            }
            // CartCount is taken after the refresh, so it matches what the view lists.
            Session["CartCount"] = users[0].CartItems.Count;
            ViewBag.AddressType = BusinessLayer.GetAddressTypes();
            ViewBag.OrderAllowBillMeFlag = BillToAccountFlag;
            ViewBag.Name = users[0].LabelName;
            ViewBag.Phone = users[0].PrimaryPhone;
            ViewBag.Email = users[0].Email;

            // A user whose RecordType is "C" is signed out here: the session is cleared and
            // abandoned and the browser is sent to /Account.
            if (users != null && users.Count > 0 && users[0] != null && users[0].RecordType == "C")
            {
                System.Web.HttpContext.Current.Session.Clear();
                System.Web.HttpContext.Current.Session.Abandon();
                Response.Redirect("/Account");
            }

            return View();
        }

        /// <summary>
        /// Loads the cart for the JSON client and puts the result on the session user: items sorted
        /// by ParentProduct, OrderNo taken from the first item, flags for state association, join
        /// and renewal, shipping codes and addresses. The items also go into Session["CartItem"]
        /// for the additional-info actions.
        /// </summary>
        public ActionResult GetCartData()
        {
            if (Session["users"] == null)
                return RedirectToAction("Index", "Home");

            List<UserInfo> users = (List<UserInfo>)Session["users"];
            // Session["OrderNumber"] gets the OrderNo held before this call reloads the cart, not
            // the value derived from the reloaded items.
            System.Web.HttpContext.Current.Session["OrderNumber"] = users[0].OrderNo;

            int index = 0; // for single user 
            if(users != null && users.Count > index && users[index] != null)
            {
                // The first item after this ParentProduct sort supplies OrderNo on the next line.
                users[0].CartItems = BusinessLayer.GetWebShoppingCartItemsForView(users[0].MasterCustomerId, users[0].SubCustomerId, users[0].AnonymousUserID, users[0].OrderNo).OrderBy(x => x.ParentProduct).ToList();
                // An empty cart sets OrderNo to "" rather than null; otherwise OrderNo takes
                // whatever order number the first item holds, even an empty one.
                users[0].OrderNo = users[0].CartItems.Count > 0 ? users[0].CartItems.First().OrderNumber : "";

                Session["CartCount"] = users[0].CartItems.Count;
                ViewBag.IsStateAssociationAvailable = true;
                ViewBag.CartItemsCount = users[0].CartItems.Count();
                try {
                    List<WebShoppingCartItem> _webitems = users[0].CartItems;
                    // The flag is reset to false inside the try before the setting is read, so a
                    // missing subSystem setting, which throws on ToString, leaves it false.
                    ViewBag.IsStateAssociationAvailable = false;

                    // subSystem is a comma list matched exactly against each item's Subsystem;
                    // entries are not trimmed, so "MTG, MBR" yields " MBR", which matches no item
                    // whose Subsystem is "MBR".
                    string strsubsystems = System.Configuration.ConfigurationManager.AppSettings["subSystem"].ToString();
                    string[] subsystems = strsubsystems.Split(',');
                    for (int i = 0; i < subsystems.Length; i++)
                    {
                        string subsystem = subsystems[i];
                        if (users[0].CartItems.Where(x => x.Subsystem == subsystem).Count() > 0)
                        {
                            ViewBag.IsStateAssociationAvailable = true;
                        }
                    }

                    // The two contribution products move to the end of the list, and those already
                    // in an order (IsInOrder true) are dropped. Example: [A, STUDENT_TRAVEL_FUND
                    // in order, B, OTHER_CONTRIBUTIONS not in order] becomes [A, B,
                    // OTHER_CONTRIBUTIONS]. A null ProductCode makes ToUpper throw; if that
                    // happens in the first filter, the list stays as loaded.
                    users[0].CartItems = users[0].CartItems.Where(x => x.ProductCode.ToUpper() != "STUDENT_TRAVEL_FUND" && x.ProductCode.ToUpper() != "OTHER_CONTRIBUTIONS").ToList();
                    _webitems = _webitems.Where(x => (x.ProductCode.ToUpper() == "STUDENT_TRAVEL_FUND" || x.ProductCode.ToUpper() == "OTHER_CONTRIBUTIONS") && x.IsInOrder == false).ToList();
                    foreach (var item in _webitems)
                    {
                        users[0].CartItems.Add(item);
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("GetCartData:" + Convert.ToString(ex.Message));
                }

                // The session copy shares item objects with CartItems, so the RENEW relabelling
                // below also shows in it; the final re-sort builds a new list, so the session copy
                // keeps the order from before that sort.
                Session["CartItem"] = users[0].CartItems;
                // Convert.ToBoolean on a missing MembershipExists value gives false.
                users[0].CartInfo_isMember = Convert.ToBoolean(Session["MembershipExists"]);
                // Join means an MBR workflow item not yet tied to an order; this comparison
                // ignores case, while the RENEW scan further down is case-sensitive.
                users[0].CartInfo_isJoin = users[0].CartItems.Exists(x =>
                    x.WorkflowId.ToUpper() == "MBR" &&
                    string.IsNullOrEmpty(x.OrderNumber)
                );
                users[0].CartInfo_isRenew = users[0].CartItems.Exists(x =>
                    x.WorkflowId.ToUpper() == "RENEW"
                );

                // The first top-level meeting product (type M, subsystem MTG, ParentProduct "0"),
                // or null when there is none.
                ViewBag.MtgProd = users[0].CartItems.Where(x => x.ProductTypeCode == "M" && x.Subsystem == "MTG" && x.ParentProduct == "0").FirstOrDefault();

                int i1 = 0;
                // When any item has WorkflowId exactly "RENEW", GROUP, JOURNAL and DONATION items
                // are relabelled RENEW; e.g. [RENEW, GROUP, MBR] becomes [RENEW, RENEW, MBR].
                // Session["RENEW"] holds the strings "true" or "false", not booleans.
                if (users[0].CartItems.Where(x => x.WorkflowId == "RENEW").Count() > 0)
                {
                    Session["RENEW"] = "true";
                    foreach (WebShoppingCartItem items in users[0].CartItems)
                    {
                        // Writing through the index changes only a property of the element foreach
                        // is visiting, not the list itself, so the enumeration continues.
                        users[0].CartItems[i1].WorkflowId = (items.WorkflowId == "RENEW" ||
                           items.WorkflowId == "GROUP" ||
                           items.WorkflowId == "JOURNAL" ||
                           items.WorkflowId == "DONATION"
                        ) ? "RENEW" : items.WorkflowId;
                        i1++;
                    }
                }
                else {
                    Session["RENEW"] = "false";
                }

                // Shipping codes are copied into new SELECTOPTION objects, so the SELECTED marks
                // set by UpdateCartItems and GetTax change these copies and not the objects
                // GetCodes returned; each GetCartData call starts with no code selected.
                List<SELECTOPTION> shippViaCodes = BusinessLayer.GetCodes("ORD", "SHIP_VIA");
                users[0].ShippViaCodes = new List<SELECTOPTION>();
                foreach (SELECTOPTION option in shippViaCodes)
                {
                    users[0].ShippViaCodes.Add(new SELECTOPTION { TEXT = option.TEXT, VALUE = option.VALUE });
                }

                // Addresses come from Session["CustomerAddresses"] when present; only otherwise is
                // storage queried, so a list already in the session is used as is.
                if (System.Web.HttpContext.Current.Session["CustomerAddresses"] != null)
                    users[0].Addresses = System.Web.HttpContext.Current.Session["CustomerAddresses"] as List<Address>;
                else
                    users[0].Addresses = BusinessLayer.GetCustomerAddresses(users[0].MasterCustomerId, users[0].SubCustomerId);

                // OrderBy is stable, so within one ParentProduct the contribution items appended
                // above stay behind the others.
                users[0].CartItems = users[0].CartItems.OrderBy(x => x.ParentProduct).ToList();
                return Json(new { success = true, user = users[0], msg = "" }, JsonRequestBehavior.AllowGet);

            }
            return Json(new { success = false, msg = "No Items Found!" }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Narrows the session user's CartItems to the items whose ProductId equals productcode and
        /// attaches that product's additional questions and the customer's emergency contacts. It
        /// depends on Session["CartItem"] being filled by GetCartData or UpdateCartItems; the
        /// narrowing replaces the user's CartItems with the subset but leaves Session["CartItem"]
        /// whole.
        /// </summary>
        public JsonResult GetOrderAdditionalInfos(string productcode)
        {
            List<UserInfo> users = (List<UserInfo>)System.Web.HttpContext.Current.Session["users"];
            if (users != null)
            {
                if (!string.IsNullOrWhiteSpace(productcode))
                {
                    users[0].CartItems = (List<WebShoppingCartItem>)Session["CartItem"];
                    // Matching is done on text: productcode "0123" does not match ProductId 123,
                    // whose text is "123".
                    users[0].CartItems = users[0].CartItems.Where(x => Convert.ToString(x.ProductId) == productcode).ToList();
                    users[0].AdditionalInfo = BusinessLayer.GetAdditionalOrderInfo(productcode, users[0].MasterCustomerId, users[0].SubCustomerId);
                    users[0].EmergencyContactInfos = AppProvider.GetEmergencyContacts(users[0].MasterCustomerId, users[0].SubCustomerId, null);
                    return Json(new { success = true, user = users[0] }, JsonRequestBehavior.AllowGet);
                }
            }
            return Json(new { success = false, msg = "No data found!" }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Finds the cart owner from the session user, or from the AID cookie when there is no
        /// session, then removes one item, or every item of its subsystem when that is MTG or MBR.
        /// Additional info for the item's product is removed first, whatever the removal result.
        /// </summary>
        public ActionResult RemoveCartItem(long WebShoppingCartItemId)
        {
            string masterCustomerId = null;
            int subCustomerId = 0;
            string anonymousUserId = null;

            if (Session["users"] != null)
            {
                int index = 0; // for single user 
                List<UserInfo> users = (List<UserInfo>)Session["users"];
                if (users != null && users.Count > index && users[index] != null)
                {
                    masterCustomerId = users[0].MasterCustomerId;
                    subCustomerId = users[0].SubCustomerId;
                    anonymousUserId = users[0].AnonymousUserID;
                }
            }
            else
            {
                // The cookie value is also stored as ShoppingGUID, so later calls in this session
                // reuse the same anonymous id.
                if (!string.IsNullOrEmpty(Request.Cookies["AID"].Value))
                {
                    anonymousUserId = Convert.ToString(Request.Cookies["AID"].Value);
                    Session["ShoppingGUID"] = anonymousUserId;
                }
                else
                    return RedirectToAction("Index", "Home");
            }
            // At least one id is needed; a session user with neither a customer id nor an
            // anonymous id falls through to the error reply.
            if (!string.IsNullOrEmpty(masterCustomerId) || !string.IsNullOrEmpty(anonymousUserId))
            {
                List<WebShoppingCartItem> _webitems = BusinessLayer.GetWebShoppingCartItems(masterCustomerId, subCustomerId, anonymousUserId, null);

                // Both lookups use the cart as stored now. If the id is not in it, Subsystem is
                // null, so the single-item removal runs, and ProductId defaults to 0, making "0"
                // the product passed to the additional-info removal.
                string strSubsystem = _webitems.Where(x => x.WebShoppingCartItemId == WebShoppingCartItemId).Select(x => x.Subsystem).FirstOrDefault();
                string strProduct = _webitems.Where(x => x.WebShoppingCartItemId == WebShoppingCartItemId).Select(x => x.ProductId).FirstOrDefault().ToString();

                BusinessLayer.RemoveAdditionlInfoForProductID(masterCustomerId, strProduct);
                bool res = (strSubsystem == "MTG" || strSubsystem == "MBR") ? BusinessLayer.RemoveProductWebCartItems(masterCustomerId, subCustomerId, anonymousUserId, strSubsystem) // Removing all products of the selected category 
                    : BusinessLayer.RemoveWebCartItems(masterCustomerId, subCustomerId, anonymousUserId, WebShoppingCartItemId);
                if (res)
                {
                    _webitems = BusinessLayer.GetWebShoppingCartItems(masterCustomerId, subCustomerId, anonymousUserId, null);
                    try {
                        List<WebShoppingCartItem> _otheritems = _webitems;
                        _webitems = _webitems.Where(x => x.ProductCode.ToUpper() != "STUDENT_TRAVEL_FUND" && x.ProductCode.ToUpper() != "OTHER_CONTRIBUTIONS").ToList();
                        _otheritems = _otheritems.Where(x => (x.ProductCode.ToUpper() == "STUDENT_TRAVEL_FUND" || x.ProductCode.ToUpper() == "OTHER_CONTRIBUTIONS") && x.IsInOrder == false).ToList();
                        foreach (var item in _otheritems)
                        {
                            _webitems.Add(item);
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("RemoveCartItem:" + Convert.ToString(ex.Message));
                    }
                    // The reply has only success and msg; no cart data is sent back.
                    return Json(new { success = true, msg = "" }, JsonRequestBehavior.AllowGet);
                }
            }
            // Also returned when the removal call reports failure.
            return Json(new { success = false, msg = "Error on deleting item from Web Cart!" }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Sends oitems and the chosen shipping code to UpdateCartItem, then reloads the cart with
        /// the same contribution reordering as GetCartData and stores it in Session["CartItem"]. It
        /// expects ShippViaCodes to be filled, as GetCartData does.
        /// </summary>
        public ActionResult UpdateCartItems(List<OrderedItems> oitems, string shipviacode)
        {
            if (Session["users"] == null)
                return RedirectToAction("Index", "Home");

            int index = 0; // for single user 
            List<UserInfo> users = (List<UserInfo>)Session["users"];
            if (users != null && users.Count > index && users[index] != null)
            {
                // Every code whose VALUE equals shipviacode is marked; marks set by earlier calls
                // stay in place.
                for (int i = 0; i < users[0].ShippViaCodes.Count; i++)
                {
                    if (users[0].ShippViaCodes[i].VALUE == shipviacode)
                        users[0].ShippViaCodes[i].SELECTED = "SELECTED";
                }
                bool res = BusinessLayer.UpdateCartItem(users[0].MasterCustomerId, users[0].SubCustomerId, users[0].AnonymousUserID, oitems, shipviacode);

                if (res)
                {
                    // OrderNo and Session["CartCount"] are not updated by this reload.
                    users[0].CartItems = BusinessLayer.GetWebShoppingCartItems(users[0].MasterCustomerId, users[0].SubCustomerId, users[0].AnonymousUserID, null).OrderBy(x => x.ParentProduct).ToList();
                    try
                    {
                        List<WebShoppingCartItem> _webitems = users[0].CartItems;
                        users[0].CartItems = users[0].CartItems.Where(x => x.ProductCode.ToUpper() != "STUDENT_TRAVEL_FUND" && x.ProductCode.ToUpper() != "OTHER_CONTRIBUTIONS").ToList();
                        _webitems = _webitems.Where(x => (x.ProductCode.ToUpper() == "STUDENT_TRAVEL_FUND" || x.ProductCode.ToUpper() == "OTHER_CONTRIBUTIONS") && x.IsInOrder == false).ToList();
                        foreach (var item in _webitems)
                        {
                            users[0].CartItems.Add(item);
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("UpdateCartItems:" + Convert.ToString(ex.Message));
                    }
                    // CartItem is refreshed so GetOrderAdditionalInfos and GetAdditionalInfo see
                    // the updated items.
                    System.Web.HttpContext.Current.Session["CartItem"] = users[0].CartItems;
                    return Json(new { success = true, user = users[0], msg = "" }, JsonRequestBehavior.AllowGet);
                }
            }
            return Json(new { success = false, msg = "Error on deleting item from Web Cart!" }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Passes CustomerAddressId and ShipToFlag to ChangeDefaultAddress and, on success, returns
        /// the user with addresses reloaded from storage. Session["CustomerAddresses"] is not
        /// touched, and GetCartData prefers that session list when it exists.
        /// </summary>
        public ActionResult ChangeDefaultAddress(string CustomerAddressId, bool ShipToFlag)
        {
            if (Session["users"] == null)
                return RedirectToAction("Index", "Home");

            int index = 0; // for single user 
            List<UserInfo> users = (List<UserInfo>)Session["users"];
            if (users != null && users.Count > index && users[index] != null)
            {
                bool resultaddress = BusinessLayer.ChangeDefaultAddress(users[0].MasterCustomerId, users[0].SubCustomerId, CustomerAddressId, ShipToFlag);
                if (resultaddress)
                {
                    users[0].Addresses = BusinessLayer.GetCustomerAddresses(users[0].MasterCustomerId, users[0].SubCustomerId);
                    return Json(new { success = true, user = users[0], msg = "" }, JsonRequestBehavior.AllowGet);
                }
            }
            return Json(new { success = false, msg = "" }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Prepares the payment step: loads card types, sorts the cart and puts an order summary on
        /// the session user. With an OrderNo and any RENEW item it loads that existing order's
        /// summary; otherwise it builds a new order from the cart using the shipping choice and
        /// billing country.
        /// </summary>
        public ActionResult GetTax(string ShippingId)
        {
            string strAssociation = "false";
            if (Session["users"] == null)
                return RedirectToAction("Index", "Home");

            int index = 0; // for single user 
            List<UserInfo> users = (List<UserInfo>)System.Web.HttpContext.Current.Session["users"];
            if (users != null && users.Count > index && users[index] != null)
            {
                // strAssociation becomes the text "true" when any cart item's Subsystem is in the
                // subSystem setting; it is stored on the summary as a string.
                string strsubsystems = System.Configuration.ConfigurationManager.AppSettings["subSystem"].ToString();
                string[] subsystems = strsubsystems.Split(',');
                for (int i = 0; i < subsystems.Length; i++)
                {
                    string subsystem = subsystems[i];
                    if (users[0].CartItems.Where(x => x.Subsystem == subsystem).Count() > 0)
                    {
                        strAssociation = "true";
                    }
                }
                string otherinfo = string.Empty;
                users[0].CCTypes = BusinessLayer.GetCCTypes(ref otherinfo);
                users[0].CartItems = users[0].CartItems.OrderBy(x => x.ParentProduct).ToList();
                // The renewal path needs both an OrderNo and at least one item whose WorkflowId is
                // exactly RENEW, a label GetCartData may have given to GROUP, JOURNAL and DONATION
                // items.
                int iCountRenew = users[0].CartItems.Where(x => x.WorkflowId == "RENEW").Count();
                if (!string.IsNullOrEmpty(users[0].OrderNo) && iCountRenew > 0){
                    users[0].OrderSummary = BusinessLayer.APIGetOrderSummary(users[0].OrderNo);
                    foreach(var detail in users[0].OrderSummary.Details)
                    {
                        detail.IsInCart = true;
                    }
                    // ItemsCount is taken before NEWMBR details are filtered out, so it still
                    // counts them: four details with one NEWMBR give ItemsCount 4 and three listed
                    // details. OrderBalance starts as TotalAmountDue.
                    users[0].OrderSummary.ItemsCount = users[0].OrderSummary.Details.Count();
                    users[0].OrderSummary.OrderBalance = users[0].OrderSummary.TotalAmountDue;
                    users[0].OrderSummary.Details = users[0].OrderSummary.Details.Where(x => x.ProductCode != "NEWMBR").OrderBy(x => x.ParentProduct).ToList();
                    users[0].OrderSummary.strAssociation = strAssociation;
                    return Json(new { success = true, user = users[0], msg = "" }, JsonRequestBehavior.AllowGet);
                }else
                {
                    // A ShippingId marks the matching shipping code; without one, the billing
                    // postal code is passed in its place to CreateOrderFromShoppingCart.
                    if (!string.IsNullOrEmpty(ShippingId))
                    {
                        for (int i = 0; i < users[0].ShippViaCodes.Count; i++)
                        {
                            if (users[0].ShippViaCodes[i].VALUE == ShippingId)
                                users[0].ShippViaCodes[i].SELECTED = "SELECTED";
                        }
                    }
                    else {
                        ShippingId = users[0].BillingPostalcode;
                    }

                    EntireOrderSummaryParameters entireOrderParameters = null;

                    // ShoppingGUID is reused, or a new GUID is created and saved, so repeated
                    // calls pass the same value for all four session arguments.
                    string sessionId = string.Empty;
                    if (System.Web.HttpContext.Current.Session["ShoppingGUID"] != null) {
                        sessionId = Convert.ToString(System.Web.HttpContext.Current.Session["ShoppingGUID"]);
                    }
                    else {
                        sessionId = Guid.NewGuid().ToString();
                        System.Web.HttpContext.Current.Session["ShoppingGUID"] = sessionId;
                    }
                    // An empty or blank billing country falls back to "USA".
                    string CountryCode = string.IsNullOrWhiteSpace(users[0].BillingCountryCode) ? "USA" : users[0].BillingCountryCode;
                    if (users != null)
                    {
                        // The summary is cleared before the null check, so every call in this
                        // branch builds the order again.
                        users[0].OrderSummary = null;
                        if (users[0].OrderSummary == null)
                        {
                            entireOrderParameters = BusinessLayer.CreateOrderFromShoppingCart(users[0].MasterCustomerId, users[0].SubCustomerId, null, sessionId, sessionId, sessionId,
                        sessionId, true, ShippingId, CountryCode);

                            // NEWMBR lines are dropped and the rest sorted by ParentProduct before
                            // the summary is stored.
                            entireOrderParameters.Details = entireOrderParameters.Details.Where(x => x.ProductCode != "NEWMBR").OrderBy(x => x.ParentProduct).ToList();
                            users[0].OrderSummary = entireOrderParameters;
                            users[0].OrderSummary.strAssociation = strAssociation;
                        }
                        return Json(new { success = true, user = users[0], msg = "" }, JsonRequestBehavior.AllowGet);
                    }
                }
            }
            // A bare "ERROR" string, not an object, is the reply when the session list has no
            // usable first entry.
            return Json("ERROR", JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Pays the order named by the session user's OrderNo: its summary is fetched first, the
        /// card is marked selected and StateAssociation is set on AppProvider before
        /// APIMyCartPayOrder runs. On success each order line's additional info is linked to the
        /// order number and Session["OrderHistory"] is cleared. The reply carries the summary
        /// fetched before payment.
        /// </summary>
        public ActionResult Payment(CreditCardParameters ccinfo, ValidationIssue[] vissues, string StateAssociation)
        {
            if (Session["users"] == null)
                return RedirectToAction("Index", "Home");

            List<UserInfo> users = (List<UserInfo>)System.Web.HttpContext.Current.Session["users"];
            EntireOrderSummaryParameters entireOrderParameters = AppProvider.APIGetOrderSummary(users[0].OrderNo);
            if (entireOrderParameters != null)
            {
                ccinfo.IsCardSelected = true;
                AppProvider.stateAssociation = StateAssociation;
                SL.Data.MessageResult result = AppProvider.APIMyCartPayOrder(ccinfo, vissues);
                if (result.Status)
                {
                    if(entireOrderParameters.Details != null && entireOrderParameters.Details.Count > 0)
                    {
                        foreach(OrderDetailSummaryParameters detail in entireOrderParameters.Details)
                        {
                            // Each line is updated on its own and the helper swallows its errors,
                            // so one failing line does not stop the rest.
                            UpdateAdditionalInfoForOrder(users[0].MasterCustomerId, users[0].SubCustomerId.ToString(), entireOrderParameters.OrderNumber, detail.OrderLineNumber, detail.ProductId.ToString());
                        }
                    }
                    System.Web.HttpContext.Current.Session["OrderHistory"] = null;
                }
                return Json(new { status = result.Status, msg = result.ErrorMessage, order = entireOrderParameters }, JsonRequestBehavior.AllowGet);
            }
            return Json(new { status = false, msg = "Error while creating Order!" }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Helper for Payment and SaveOrder that writes the order number and line number onto one
        /// product's stored additional info; failures only go to debug output. NonAction keeps MVC
        /// from routing requests to this overload.
        /// </summary>
        [NonAction]
        public void UpdateAdditionalInfoForOrder(string MasterCustomerId, string SubCustomerId, string OrderNo, decimal orderlineNo, string ProductId)
        {
            try
            {
                BusinessLayer.UpdateOrderNoToAdditionlInfo(MasterCustomerId, SubCustomerId, OrderNo, orderlineNo, ProductId);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("UpdateAdditionalInfoForOrder:" + Convert.ToString(ex.Message));
            }
        }

        /// <summary>
        /// Links all of the customer's additional info to OrderNo in one call and reports status
        /// false if that call throws; a missing session list also ends in status false, since
        /// users[0] is read inside the try.
        /// </summary>
        public ActionResult UpdateAdditionalInfoForOrder(string OrderNo)
        {
            List<UserInfo> _users = (List<UserInfo>)System.Web.HttpContext.Current.Session["users"];
            try
            {
                BusinessLayer.UpdateOrderNoToAdditionlInfo(_users[0].MasterCustomerId, _users[0].SubCustomerId.ToString(), OrderNo);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("UpdateAdditionalInfoForOrder:" + Convert.ToString(ex.Message));
                return Json(new { status = false }, JsonRequestBehavior.AllowGet);
            }
            return Json(new { status = true }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Same flow as Payment for orders that need no card: APISaveOrderIfZeroDollar replaces the
        /// pay call and no card data is passed.
        /// </summary>
        public ActionResult SaveOrder()
        {
            if (Session["users"] == null)
                return RedirectToAction("Index", "Home");

            List<UserInfo> users = (List<UserInfo>)System.Web.HttpContext.Current.Session["users"];
            EntireOrderSummaryParameters entireOrderParameters = AppProvider.APIGetOrderSummary(users[0].OrderNo);
            if (entireOrderParameters != null)
            {
                SL.Data.MessageResult result = AppProvider.APISaveOrderIfZeroDollar();
                if (result.Status)
                {
                    if (entireOrderParameters.Details != null && entireOrderParameters.Details.Count > 0)
                    {
                        foreach (OrderDetailSummaryParameters detail in entireOrderParameters.Details)
                        {
                            UpdateAdditionalInfoForOrder(users[0].MasterCustomerId, users[0].SubCustomerId.ToString(), entireOrderParameters.OrderNumber, detail.OrderLineNumber, detail.ProductId.ToString());
                        }
                    }
                    System.Web.HttpContext.Current.Session["OrderHistory"] = null;
                }
                return Json(new { status = result.Status, msg = result.ErrorMessage, order = entireOrderParameters }, JsonRequestBehavior.AllowGet);
            }
            return Json(new { status = false, msg = "Error while creating Order!" }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Reloads the cart for the session user and shows the confirmation built from
        /// Session["OrderProducts"]. Products under NEWMBR are kept unless their Description is
        /// exactly "New Member Packet"; NEWMBR children "Dues" and "New Member Packet" leave only
        /// "Dues".
        /// </summary>
        public ActionResult Confirmation()
        {
            if (Session["users"] == null)
                return RedirectToAction("Index", "Home");

            List<UserInfo> users = (List<UserInfo>)System.Web.HttpContext.Current.Session["users"];
            users[0].CartItems = BusinessLayer.GetWebShoppingCartItems(users[0].MasterCustomerId, users[0].SubCustomerId, users[0].AnonymousUserID, null);
            Session["users"] = users;
            OrderSummary _OrderSummary = System.Web.HttpContext.Current.Session["OrderProducts"] as OrderSummary;
            if (_OrderSummary != null)
                _OrderSummary.Products = _OrderSummary.Products.Where(x => x.ParentProduct != "NEWMBR" || (x.ParentProduct == "NEWMBR" && x.Description != "New Member Packet")).OrderBy(x => x.ParentProduct).ToList();
            ViewBag.OrderSummary = _OrderSummary;
            if (_OrderSummary != null)
            {
                // When any product's class code starts with WBNR, the outbound call runs before
                // the view is returned; it blocks this request until it answers or times out, and
                // any error from it is ignored so the page still renders.
                if (_OrderSummary.Products.Any(x => x.ProductClassCode.StartsWith("WBNR")))
                {
                    try
                    {
                        TriggerSEAsync();
                    }
                    catch
                    {
                    }
                }
            }

            return View();
        }

        /// <summary>
        /// Sends a GET to the URL held in the app setting read below and returns the response body
        /// as text; the call is synchronous. A non-success status makes GetResponse throw a
        /// WebException, which reaches the caller.
        /// </summary>
        public string TriggerSEAsync()
        {
            string Url = ConfigurationManager.AppSettings["ShuffleexchangeAPIWEBEX"].ToString();
            System.Net.HttpWebRequest webRequest = (System.Net.HttpWebRequest)WebRequest.Create(Url);
            webRequest.Method = "GET";
            // Timeout is in milliseconds, so the request may wait up to fifteen minutes.
            webRequest.Timeout = 900000;
            System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)webRequest.GetResponse();
            String data = null;
            using (StreamReader sr = new StreamReader(response.GetResponseStream()))
            {
                data = sr.ReadToEnd();
            }
            response.Close();
            return data;
        }

        /// <summary>
        /// Returns the address layout for a country as JSON, or status false when none is found; it
        /// needs a session user but does not use it.
        /// </summary>
        public ActionResult GetAddressStructures(string country)
        {
            if (Session["users"] == null)
                return RedirectToAction("Index", "Home");

            AddressStructure addresstructure = BusinessLayer.GetCustomerAddressStructures(country);
            if (addresstructure != null)
            {
                return Json(addresstructure, JsonRequestBehavior.AllowGet);
            }
            return Json(new { status = false }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Passes the address fields and AddressId to AddAddress for the session user and reloads
        /// the address list. For address types containing "ill" it also rebuilds the order summary
        /// against the bill-to address and reloads card types. Contains is case-sensitive, so
        /// "Billing" matches and "BILLING" does not.
        /// </summary>
        public ActionResult SaveAddress(long AddressId, string country, string address_1, string address_2, string address_3, string address_4, string city, string state, string postal_code, string addresstype, bool shiptoflag, bool billtoflag, bool includeweb, string companyName)
        {
            if (Session["users"] == null)
                return RedirectToAction("Index", "Home");

            if (Session["users"] != null)
            {
                List<UserInfo> _users = (List<UserInfo>)Session["users"];

                if (_users != null)
                {
                    MessageResult _addaddres = BusinessLayer.AddAddress(AddressId, _users[0].MasterCustomerId, _users[0].SubCustomerId, _users[0].FirstName, _users[0].LastName, addresstype,
                        address_1, address_2, address_3, address_4, city, state, country,
                        postal_code, shiptoflag, billtoflag, includeweb, companyName, false, "");
                    if (_addaddres.Status)
                    {
                        _users[0].Addresses = BusinessLayer.GetCustomerAddresses(_users[0].MasterCustomerId, _users[0].SubCustomerId);
                        if (addresstype.Contains("ill"))
                        {
                            string sessionId = string.Empty;
                            if (System.Web.HttpContext.Current.Session["ShoppingGUID"] != null)
                            {
                                sessionId = System.Web.HttpContext.Current.Session["ShoppingGUID"].ToString();
                            }
                            else
                            {
                                sessionId = Guid.NewGuid().ToString();
                                System.Web.HttpContext.Current.Session["ShoppingGUID"] = sessionId;
                            }
                            string CountryCode = string.IsNullOrWhiteSpace(_users[0].BillingCountryCode) ? "USA" : _users[0].BillingCountryCode;
                            if (_users != null)
                            {
                                _users[0].OrderSummary = null;
                                // The first address with BillToFlag set supplies the id passed
                                // where GetTax passes a shipping code or postal code; with no such
                                // address it is null.
                                string BillAddressId = _users[0].Addresses.Where(x => x.BillToFlag == true).Select(x => x.CustomerAddressId.ToString()).FirstOrDefault();

                                EntireOrderSummaryParameters entireOrderParameters = null;
                                if (_users[0].OrderSummary == null)
                                {
                                    entireOrderParameters = BusinessLayer.CreateOrderFromShoppingCart(_users[0].MasterCustomerId, _users[0].SubCustomerId, null, sessionId, sessionId, sessionId,
                                sessionId, true, BillAddressId, CountryCode);
                                    _users[0].OrderSummary = entireOrderParameters;
                                }

                                string otherinfos = string.Empty;
                                _users[0].CCTypes = BusinessLayer.GetCCTypes(ref otherinfos);
                            }
                        }
                        return Json(new { status = true, user = _users[0] }, JsonRequestBehavior.AllowGet);
                    }
                    // On failure the reply carries AddAddress's error message.
                    return Json(new { status = false, msg = _addaddres.ErrorMessage }, JsonRequestBehavior.AllowGet);
                }
            }
            return Json(new { status = false }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// When Session["CCTypes"] is set it is returned as stored; otherwise the reply wraps the
        /// fetched list as success and msg, with success false for a null or empty list. The
        /// fetched list is not written to the session. Any exception gives the plain string "No
        /// CCTypes Found!".
        /// </summary>
        public JsonResult GetCCTypes() {
            try
            {
                if (HttpContext.Session["CCTypes"] != null)
                {
                    return Json(HttpContext.Session["CCTypes"], JsonRequestBehavior.AllowGet);
                }
                string otherinfos = string.Empty;
                List<CCInfo> cctypes = BusinessLayer.GetCCTypes(ref otherinfos);
                return Json(new { success = cctypes != null && cctypes.Count > 0, msg = cctypes }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("GetCCTypes:" + Convert.ToString(ex.Message));
            }
            return Json("No CCTypes Found!", JsonRequestBehavior.AllowGet);
        }
        
        /// <summary>
        /// Passes the ProductId request value to the view as a raw string; Request.Params also
        /// searches form fields, cookies and server variables, not only the query string.
        /// </summary>
        public ActionResult Product()
        {
            string strProductId = Request.Params["ProductId"].ToString();
            ViewBag.ProductId = strProductId;
            return View();
        }

        /// <summary>
        /// Looks up a product for the session customer through Shopping.Data.AppProvider, a class
        /// in another namespace from the AppProvider used elsewhere; without a session user or a
        /// result, the reply is the same plain string GetCCTypes uses.
        /// </summary>
        public JsonResult GetProductDetails(long pid)
        {
            
            if (Session["users"] != null)
            {
                Shopping.Data.DataObjects.ProductParameters result;
                List<UserInfo> _users = (List<UserInfo>)Session["users"];
                if (_users != null)
                {
                    result = Shopping.Data.AppProvider.APIGetProductDetail(pid, _users[0].MasterCustomerId, _users[0].SubCustomerId);

                    if (result != null)
                    {
                        return Json(new { success = true, product = result }, JsonRequestBehavior.AllowGet);
                    }
                }
            }
            return Json("No CCTypes Found!", JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Applies or removes a promo code depending on actionstring, compared without case, and
        /// judges the outcome by whether Coupon is among the returned coupons: present after apply,
        /// or absent after remove, means success. Any other actionstring still runs the apply call
        /// but always replies "Coupon not found". Codes are compared exactly, so "save10" does not
        /// match "SAVE10".
        /// </summary>
        public JsonResult ApplyCouponforOrder(string Coupon, string actionstring)
        {
            try
            {
                TaxAndShippingResult result = actionstring.ToLower() == "remove" ? Shopping.Data.AppProvider.APIRemovePromoCode(Coupon) : Shopping.Data.AppProvider.APIApplyPromoCode(Coupon);
                if (result != null)
                {
                    bool booleanStatus = false;
                    actionstring = actionstring.ToLower();
                    if (actionstring == "apply")
                    {
                        if (result.Coupons != null && result.Coupons.Count > 0)
                        {
                            foreach (CouponDetails coupon in result.Coupons)
                            {
                                if (coupon.Code == Coupon)
                                    booleanStatus = true;
                            }
                        }
                        if (booleanStatus)
                            return Json(new { success = true, user = result, msg = "Coupon applied successfully." }, JsonRequestBehavior.AllowGet);
                    }
                    else if (actionstring == "remove")
                    {
                        if (result.Coupons != null && result.Coupons.Count > 0)
                        {
                            foreach (CouponDetails coupon in result.Coupons)
                            {
                                if (coupon.Code == Coupon)
                                    booleanStatus = true;
                            }
                        }
                        if (!booleanStatus)
                            return Json(new { success = true, user = result, msg = "Coupon removed successfully." }, JsonRequestBehavior.AllowGet);
                    }

                }
                return Json(new { success = false, msg = "Coupon not found" }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(new { success = false, msg = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Tells the client whether the cart holds only items of the current order and gives a
        /// redirect URL built from the JoinURL setting for renewal or add-on orders; Status is true
        /// in every reply.
        /// </summary>
        public JsonResult ValidateCart()
        {
            List<UserInfo> users = (List<UserInfo>)Session["users"];
            users[0].CartItems = AppProvider.GetShoppingCartItems(users[0].MasterCustomerId, users[0].SubCustomerId);

            // An item with a null OrderNumber counts here, because null is not equal to "".
            int ordercartitemscount = users[0].CartItems.Where(x => x.OrderNumber != "").Count();
            string JoinRedirectUrl = string.Empty;
            // RenewalExists takes precedence over AddonExists; with neither, the URL stays empty.
            if (users[0].RenewalExists)
                JoinRedirectUrl = System.Configuration.ConfigurationManager.AppSettings["JoinURL"] + "?orderno=" + users[0].OrderNo;
            else if (users[0].AddonExists)
                JoinRedirectUrl = System.Configuration.ConfigurationManager.AppSettings["JoinURL"] + "/AddOnsFromOrder?orderno=" + users[0].OrderNo;

            // OrderNo "X" with items numbered "X" and "" gives false; items all numbered "X", or
            // no numbered item at all, give true.
            if (ordercartitemscount > 0){
                if(!string.IsNullOrEmpty(users[0].OrderNo) && users[0].CartItems.Where(x => x.OrderNumber != users[0].OrderNo).Count() > 0)
                {
                    return Json(new
                    {
                        Status = true,
                        isOnlyorderitemsincart = false,
                        JoinRedirectUrl = JoinRedirectUrl
                }, JsonRequestBehavior.AllowGet);
                }
            }
            return Json(new
            {
                Status = true,
                isOnlyorderitemsincart = true,
                JoinRedirectUrl = JoinRedirectUrl
            }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Builds, for each session user, the list of additional questions for every item in
        /// Session["CartItem"] and its sub-items, keeping one entry per QuestionId. The first
        /// product asking a question becomes its productID: if products 11 and 12 both ask question
        /// 7, the entry says 11. The order of Infos is what SaveAdditionalInfo's index2 refers to.
        /// </summary>
        public ActionResult GetAdditionalInfo()
        {
            List<UserInfo> users = (List<UserInfo>)Session["users"];
            users[0].CartItems = (List<WebShoppingCartItem>)Session["CartItem"];
            if (users != null)
            {
                for (int i = 0; i < users.Count; i++)
                {
                    if (users[i] != null)
                    {
                        List<AdditionalOrderInfoList> quests = new List<AdditionalOrderInfoList>();
                        // The items come from the first user for every i, since only that entry's
                        // CartItems was loaded from Session["CartItem"].
                        foreach (WebShoppingCartItem item in users[0].CartItems)
                        {
                            List<AdditionalOrderInfoList> result = BusinessLayer.GetAdditionalOrderInfo(item.ProductId.ToString(), users[i].MasterCustomerId, users[i].SubCustomerId);
                            if (result != null)
                            {
                                foreach (AdditionalOrderInfoList x in result)
                                {
                                    // A question already collected from an earlier product or
                                    // sub-item is skipped.
                                    if (quests.Where(a => a.QuestionId == x.QuestionId).Count() == 0)
                                        quests.Add(new AdditionalOrderInfoList
                                        {
                                            AdditionalSubCodes = x.AdditionalSubCodes,
                                            QuestionId = x.QuestionId,
                                            Code = x.Code,
                                            OptionCode = x.OptionCode,
                                            OptionDescription = x.OptionDescription,
                                            OptionType = x.OptionType,
                                            DisplayOrder = x.DisplayOrder,
                                            IsRequired = x.IsRequired,
                                            AnswerText = x.AnswerText,
                                            IsAnswered = x.IsAnswered,
                                            productID = item.ProductId.ToString()
                                        });
                                }
                            }
                            // Sub-items are checked after their parent, so a question the parent
                            // already asks keeps the parent's productID.
                            if (item.SubCartItems != null && item.SubCartItems.Count > 0)
                            {
                                foreach (WebShoppingCartItem subitems in item.SubCartItems)
                                {
                                    List<AdditionalOrderInfoList> subresult = BusinessLayer.GetAdditionalOrderInfo(subitems.ProductId.ToString(), users[i].MasterCustomerId, users[i].SubCustomerId);
                                    if (subresult != null)
                                    {
                                        foreach (AdditionalOrderInfoList x in subresult)
                                        {
                                            if (quests.Where(a => a.QuestionId == x.QuestionId).Count() == 0)
                                                quests.Add(new AdditionalOrderInfoList
                                                {
                                                    AdditionalSubCodes = x.AdditionalSubCodes,
                                                    QuestionId = x.QuestionId,
                                                    Code = x.Code,
                                                    OptionCode = x.OptionCode,
                                                    OptionDescription = x.OptionDescription,
                                                    OptionType = x.OptionType,
                                                    DisplayOrder = x.DisplayOrder,
                                                    IsRequired = x.IsRequired,
                                                    AnswerText = x.AnswerText,
                                                    IsAnswered = x.IsAnswered,
                                                    productID = subitems.ProductId.ToString()
                                                });
                                        }
                                    }
                                }
                            }
                        }
                        users[i].Infos = quests;
                    }
                }

                // Storing the list again keeps the same object in the session, now with Infos
                // filled on its entries.
                Session["users"] = users;

                return Json(new { success = true, user = users }, JsonRequestBehavior.AllowGet);
            }
            return Json(new { success = false }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Each data entry addresses a question by index1 (user position) and index2 (position in
        /// that user's Infos, as built by GetAdditionalInfo). A "true" value with a non-blank
        /// SelectedSubCode saves the answer; anything else removes the stored answer. Because of
        /// the break, only the first data entry matching a given pair is used.
        /// </summary>
        public ActionResult SaveAdditionalInfo(List<AdditionalInfo> data)
        {
            List<UserInfo> users = (List<UserInfo>)Session["users"];
            // No data at all is treated as success without the valid flag; data with no session
            // users gives success and valid false.
            if (data != null && data.Count > 0)
            {
                if (users != null && users.Count > 0)
                {
                    for (int i = 0; i < users.Count; i++)
                    {
                        if (users[i].Infos != null && users[i].Infos.Count > 0)
                        {
                            for (int j = 0; j < users[i].Infos.Count; j++)
                            {
                                for (int k = 0; k < data.Count; k++)
                                {
                                    if (data[k].index1 == i && data[k].index2 == j)
                                    {
                                        // value is compared to "true" ignoring case, so "True" and
                                        // "TRUE" also save.
                                        if (string.Compare(data[k].value, "true", true) == 0 && !string.IsNullOrWhiteSpace(data[k].SelectedSubCode))
                                        {
                                            // The question is looked up by QuestionId in the first
                                            // user's Infos.
                                            AdditionalOrderInfoList question = users[0].Infos.Where(x => x.QuestionId == data[k].QuestionId).FirstOrDefault();
                                            string newVal = string.Empty;
                                            if (question.AdditionalSubCodes != null)
                                            {
                                                // For a CHECKBOX with several picks, e.g.
                                                // SelectedSubCode "A, B,": splitting, trimming and
                                                // dropping empties give [A, B]; SelectedSubCode is
                                                // rebuilt as "A B " and newVal as "A B". A single
                                                // pick, or any other type, stores the matching
                                                // sub-code's OptionDescription instead.
                                                if (question.OptionType == "CHECKBOX" && data[k].SelectedSubCode.Contains(','))
                                                {
                                                    var selectedsubcodesarray = new
                                                    {
                                                        selectedsubcodes = data[k].SelectedSubCode.Split(',').Select(tag => tag.Trim()).Where(tag => !string.IsNullOrEmpty(tag)).ToList()
                                                    };
                                                    if (selectedsubcodesarray != null && selectedsubcodesarray.selectedsubcodes.Count() > 0)
                                                    {
                                                        data[k].SelectedSubCode = string.Empty;
                                                        for (int select = 0; select < selectedsubcodesarray.selectedsubcodes.Count(); select++)
                                                        {
                                                            newVal += question.AdditionalSubCodes.Where(x => x.OptionCode == selectedsubcodesarray.selectedsubcodes[select]).FirstOrDefault().OptionCode + " ";
                                                            data[k].SelectedSubCode += selectedsubcodesarray.selectedsubcodes[select] + " ";
                                                        }
                                                        newVal = newVal.Trim().Trim(',');
                                                    }
                                                }
                                                else
                                                    newVal = question.AdditionalSubCodes.Where(x => x.OptionCode == data[k].SelectedSubCode).FirstOrDefault().OptionDescription;
                                            }
                                            else
                                            {
                                                // Questions without sub-codes store the submitted
                                                // text as given.
                                                newVal = data[k].SelectedSubCode;
                                            }
                                            string prodId = users[i].Infos.Where(x => x.QuestionId == question.QuestionId).Select(x => x.productID).FirstOrDefault();
                                            // The code argument is cut only when longer than 24
                                            // characters, and then to 23: 24 characters pass
                                            // whole, while 25 or 30 become 23. A missing prodId
                                            // converts to 0, and the first user's OrderNo is
                                            // passed along.
                                            BusinessLayer.AddAdditionalOrderInfo(users[i].MasterCustomerId,
                                               users[i].SubCustomerId, question.QuestionId,
                                                   question.OptionDescription, question.DisplayOrder,
                                                   question.Code, data[k].SelectedSubCode.Substring(0, data[k].SelectedSubCode.Length > 24 ? 23 : data[k].SelectedSubCode.Length),
                                                   newVal, data[k].comment, Convert.ToInt64(prodId), users[0].OrderNo);
                                        }
                                        else
                                        {
                                            // Removal is keyed by the OptionCode of the question
                                            // at index j together with the submitted sub-code.
                                            BusinessLayer.RemoveAdditionalOrderInfo(users[i].MasterCustomerId,
                                              users[i].SubCustomerId, users[i].Infos[j].OptionCode, data[k].SelectedSubCode);
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    // success and valid are true whenever at least one user existed, whatever each
                    // save or removal returned.
                    return Json(new { success = true, valid = true }, JsonRequestBehavior.AllowGet);
                }
                else {
                    return Json(new { success = false, valid = false }, JsonRequestBehavior.AllowGet);
                }
            }
            return Json(new { success = true }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// A cart with any MTG item is eligible. Otherwise every ship-to address must have a
        /// CountryCode listed in the USR SHIPPINGCOUNTRY codes: one unlisted address gives false,
        /// and no ship-to address at all gives true. Errors, including a missing session list, give
        /// false.
        /// </summary>
        public JsonResult CheckShippingCountryIsEligible()
        {
            try
            {
                List<SELECTOPTION> countrylist = AppProvider.GetCodes("USR", "SHIPPINGCOUNTRY");
                List<UserInfo> users = (List<UserInfo>)Session["users"];
                // Reloads CartItems here, and Addresses further down, onto the session user,
                // replacing what GetCartData stored there.
                users[0].CartItems = AppProvider.GetShoppingCartItems(users[0].MasterCustomerId, users[0].SubCustomerId);

                if (users[0].CartItems.Where(x => x.Subsystem == "MTG").Count() > 0)
                {
                    return Json(new { success = true }, JsonRequestBehavior.AllowGet);
                }
                users[0].Addresses = BusinessLayer.GetCustomerAddresses(users[0].MasterCustomerId, users[0].SubCustomerId);
                foreach (Address _address in users[0].Addresses.Where(x => x.ShipToFlag == true).ToList())
                {
                    if (countrylist.Where(x => x.VALUE == _address.CountryCode).Count() == 0)
                    {
                        return Json(new { success = false }, JsonRequestBehavior.AllowGet);
                    }
                }
                return Json(new { success = true }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("CheckShippingCountryIsEligible:" + Convert.ToString(ex.Message));
                return Json(new { success = false }, JsonRequestBehavior.AllowGet);
            }
        }
    }
}
