<%@ Page Language="C#" Inherits="Fenrivo.WebForms.NiaAuth" %>
