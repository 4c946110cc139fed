<%@ WebService Language="C#" Class="ODSWS.ServiceMain" %>
