<%@ Page Language="C#" %>
<%@ Register Assembly="IXNETRO.Library" Namespace="IXNETRO.Library.Web.WebControls" TagPrefix="ixnetro" %>
<script runat="server">
    // A request may try the control's settings, as in
    // Default.aspx?Modules=Calc&Methods=Sum|post&Minify=true&UseJsInServer=true&cacheKey=demo
    protected void Page_Load(object sender, EventArgs e)
    {
        Scripts.Modules = Request["Modules"];
        Scripts.Methods = Request["Methods"];
        Scripts.Minify = Request["Minify"] == "true";
        Scripts.UseJsInServer = Request["UseJsInServer"] == "true";
        Scripts.PageCacheKey = Request["cacheKey"];
    }
</script>
<!DOCTYPE html>
<html>
<head>
    <title>IXNETRO.Library example</title>
    <ixnetro:AjaxScripts ID="Scripts" runat="server" />
</head>
<body>
    <p>Sum: <span id="sum"></span> Total: <span id="total"></span> Hello: <span id="hello"></span></p>
    <script type="text/javascript">
        IXNETRO.Calc.Sum(2, 3, function (r) { document.getElementById('sum').innerHTML = r; });
        IXNETRO.Calc.Total({ Customer: 'Ann', Prices: [1.5, 2] }, function (r) { document.getElementById('total').innerHTML = r; });
        IXNETRO.Calc.HelloRetCall = function (r) { document.getElementById('hello').innerHTML = r; };
        IXNETRO.Calc.Hello('Bob', 'IXNETRO.Calc.HelloRetCall');
    </script>
</body>
</html>
