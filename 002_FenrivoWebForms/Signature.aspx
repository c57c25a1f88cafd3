<%@ Page Language="C#" Inherits="Fenrivo.WebForms.Signature" %>
