<%@ Page Language="C#" Inherits="Fenrivo.WebForms.DefaultPage" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>Fenrivo WebForms</title></head>
<body></body>
</html>
