/*
 * Makes sure each action with this filter runs with a signed-in user held in session, and
 * refreshes that user's cart. When session has no "users" entry, LoginByCT tries a single sign-on
 * from the "ct" request value. It decrypts the token and resolves a "master|sub" customer
 * identifier. It then loads the user with memberships and cart, and stores a one-item list in
 * session. If no user results, GoToLogin redirects to a login URL built from the current address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using SL.Business;
using SL.Data;
using System.Web;
namespace MyCart
{
    public class LoggingFilterAttribute : ActionFilterAttribute
    {

        #region "ACTION FILTER METHODS"

        /// <summary>
        /// The three checks run in order and are not else-branches, so the second null test sees
        /// whatever LoginByCT stored.
        /// </summary>
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            base.OnActionExecuting(context);
            if (context.HttpContext.Session["users"] == null)
            {
                LoginByCT(context.HttpContext);
            }
            // Reached when "ct" is absent, decryption returns empty, or any later lookup yields
            // nothing.
            if (context.HttpContext.Session["users"] == null)
            {
                GoToLogin(context.HttpContext);
            }
            if (context.HttpContext.Session["users"] != null)
            {
                // Reads only the first entry; LoginByCT always stores a list of exactly one user.
                List<UserInfo> user = context.HttpContext.Session["users"] as List<UserInfo>;
                // The cart is reloaded on every filtered action, so "CartCount" tracks the latest
                // item count.
                user[0].CartItems = AppProvider.GetShoppingCartItems(user[0].MasterCustomerId, user[0].SubCustomerId, null, null, null, null, null, null);
                System.Web.HttpContext.Current.Session["CartCount"] = user[0].CartItems.Count;

            }

        }
        public void GoToLogin(HttpContextBase context)
        {
            // The absolute URI of the current request is passed in, so the login URL is built from
            // the page being visited.
            string loginUrl = BusinessLayer.GetLoginURL(context.Request.Url.AbsoluteUri);
            context.Response.Redirect(loginUrl);
        }
        public void LoginByCT(HttpContextBase context)
        {
            // Without a "ct" value the method does nothing and the session stays empty.
            if (!string.IsNullOrEmpty(context.Request["ct"]))
            {
                string customerToken = context.Request["ct"];

                // The raw token is saved in session before decryption, even if decryption then
                // fails.
                context.Session["ct"] = customerToken;
                string returnCt = PersonifyConnector.SSOProvider.CustomerTokenDecrypt(customerToken);
                // This check and the next one are exact complements, so only one branch runs.
                if (string.IsNullOrEmpty(returnCt))
                {
                    GoToLogin(context);
                }
                if (!string.IsNullOrEmpty(returnCt))
                {
                    string customerIndentifierInfo = PersonifyConnector.SSOProvider.TIMSSCustomerIdentifierGet(returnCt);
                    if (!string.IsNullOrEmpty(customerIndentifierInfo))
                    {
                        string[] vals = customerIndentifierInfo.Split('|');
                        // Only a two-part value is used; "A|0" gives master id "A" and sub id 0.
                        // Convert.ToInt16 throws on a non-numeric or out-of-range sub id.
                        if (vals != null && vals.Length == 2)
                        {
                            SL.Business.UserInfo userInfo = BusinessLayer.APIGetUserInfoById(vals[0], Convert.ToInt16(vals[1]));
                            if (userInfo != null)
                            {
                                // Stays false unless the active membership list has at least one
                                // entry.
                                userInfo.MembershipExists = false;  //Set default for auto-login scenarios.
                                userInfo.CurrentMemberships = BusinessLayer.GetActiveMemberships(userInfo.MasterCustomerId, userInfo.SubCustomerId, false);
                                if (userInfo.CurrentMemberships != null && userInfo.CurrentMemberships.Count > 0) userInfo.MembershipExists = true;
                                userInfo.FutureMemberships = AppProvider.GetFutureMemberships(userInfo.MasterCustomerId, userInfo.SubCustomerId, false);
                                userInfo.PastMemberships = AppProvider.GetPastMemberships(userInfo.MasterCustomerId, userInfo.SubCustomerId, false);
                                userInfo.CartItems = AppProvider.GetShoppingCartItems(userInfo.MasterCustomerId, userInfo.SubCustomerId, null, null, null, null, null, null);
                                // The session flag is true when either a renewal or an active
                                // membership exists.
                                System.Web.HttpContext.Current.Session["MembershipExists"] = userInfo.RenewalExists || userInfo.MembershipExists;
                                System.Web.HttpContext.Current.Session["RenewalExists"] = userInfo.RenewalExists;
                                List<UserInfo> ulist = new List<UserInfo>();
                                ulist.Add(userInfo);
                                System.Web.HttpContext.Current.Session["users"] = ulist;
                                //Check for AID cookie - Move from anonymous to user.
                                if (System.Web.HttpContext.Current.Request.Cookies["AID"] != null)
                                {
                                    // The anonymous cart id from the cookie becomes the shopping
                                    // GUID, and its cart is reassigned to the signed-in master
                                    // customer id.
                                    string aid = System.Web.HttpContext.Current.Request.Cookies["AID"].Value;
                                    System.Web.HttpContext.Current.Session["ShoppingGUID"] = aid;
                                    AppProvider.UpdateMIDForAnonymousUserID(ulist[0].MasterCustomerId, aid);
                                    HttpCookie cookie2 = new HttpCookie("AID2");
                                    cookie2.Value = "Cart Moved";
                                    cookie2.Expires = DateTime.Now.AddYears(1);

                                }

                            }

                        }

                    }
                }
            }
        }
        #endregion

    }
}
