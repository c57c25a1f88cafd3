<%@ Application Inherits="Fenrivo.WebForms.Global" Language="C#" %>
