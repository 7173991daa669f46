<%@ Application Inherits="Autodesk.Productstream.Compass.Webserver.UI.Global" %>
