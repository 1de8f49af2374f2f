<%@ Application Inherits="Platform.Sync.MvcApplication" Language="C#" %>
