<%@ Page Language="C#" Inherits="Fenrivo.WebForms.NiaADU" %>
