<%@ Application Inherits="EPDMWebLink.MvcApplication" Language="C#" %>
