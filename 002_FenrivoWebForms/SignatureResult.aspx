<%@ Page Language="C#" Inherits="Fenrivo.WebForms.SignatureResult" %>
