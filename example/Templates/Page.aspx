<%@ Page Language="C#" %>
<%-- Stands for a CMS page template: writes the external form of the internal link in ?link=. --%>
<%
    var link = new EPiServer.UrlBuilder(new Uri(Request.Url, Request.QueryString["link"] ?? Request.RawUrl));
    EPiServer.Global.UrlRewriteProvider.ConvertToExternal(link, EPiServer.Core.PageReference.ParseUrl(link.ToString()), Encoding.UTF8);
    Response.Write(link);
%>
