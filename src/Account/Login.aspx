<%-- Stand-in for the site's sign-in page, which is not part of this code: it signs in the member
     whose UserID it is given, with no password. --%>
<%@ Page Language="C#" %>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        int userId;
        if (int.TryParse(Request["UserID"], out userId))
        {
            QuasaLia.WAModel.Users.User user = new QuasaLia.WADAL.Users.User().GetModel(userId);
            if (user != null)
            {
                Session[WACommon.Web.BasePage.SessionKey] = new WACommon.Web.SiteUser(user.UserID, user.NickName);
                lblSignedIn.Text = "已登录：" + user.NickName;
            }
        }
    }
</script>
<!DOCTYPE html>
<html>
<head><title>登录</title></head>
<body>
    <form method="get" action="Login.aspx">
        会员编号：<input name="UserID" /> <input type="submit" value="登录" />
        <asp:Label ID="lblSignedIn" runat="server" />
    </form>
</body>
</html>
