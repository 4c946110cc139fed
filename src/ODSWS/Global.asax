<%@ Application Inherits="ODSWS.Global" %>
