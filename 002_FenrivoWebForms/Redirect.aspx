<%@ Page Language="C#" Inherits="Fenrivo.WebForms.Redirect" %>
