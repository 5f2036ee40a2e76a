<%@ Application Inherits="WinAuth.MvcApplication" Language="C#" %>
