<%@ Application Codebehind="Global.asax.cs" Inherits="MyCart.MvcApplication" Language="C#" %>
