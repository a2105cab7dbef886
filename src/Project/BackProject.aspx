<%@ Page Language="C#" AutoEventWireup="true" CodeFile="BackProject.aspx.cs" Inherits="Project_BackProject" %>
<%@ Register TagPrefix="wa" Namespace="WACustomControl" %>
<%@ Register TagPrefix="uc" TagName="ProjectTitle" Src="~/Controls/ProjectTitle.ascx" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>支持项目</title>
</head>
<body>
<form id="form1" runat="server">
    <asp:HiddenField ID="hiddenMode" runat="server" />
    <asp:HiddenField ID="hiddenSelectedRewardID" runat="server" />
    <asp:HiddenField ID="hiddenBeforeEditBackAmount" runat="server" />
    <asp:HiddenField ID="hiddenBeforeEditRewardDesc" runat="server" />

    <uc:ProjectTitle ID="pt1" runat="server" />
    <p>
        <asp:Image ID="lblProjectImage1" runat="server" Width="105" Height="80" />
        <asp:HyperLink ID="hylProjectName" runat="server" />
        发起人：<asp:Label ID="lblProjectOwner2" runat="server" />
        截止日期：<asp:Label ID="lblProjectDueDate" runat="server" />
    </p>

    <h2>选择回报</h2>
    <asp:Repeater ID="repeaterReward" runat="server" OnItemCommand="repeaterReward_ItemCommand">
        <ItemTemplate>
            <div>
                <wa:GroupRadioButton ID="rbRewardItem" runat="server" GroupName="reward"
                    Text='<%# Eval("Amount") %>' Checked='<%# (bool)Eval("IsChecked") %>'
                    Enabled='<%# (string)Eval("Status") == "AVAILABLE" %>' data-reward='<%# Eval("RewardID") %>'
                    onclick="document.getElementById('hiddenSelectedRewardID').value=this.getAttribute('data-reward')" />
                <%# Eval("Description") %><%# (string)Eval("Status") == "NONE" ? "（已售完）" : "" %>
            </div>
        </ItemTemplate>
    </asp:Repeater>

    <p>
        支持金额：<asp:TextBox ID="txtBackAmount" runat="server" /> 元
        （账户余额：<asp:Label ID="lblAccountBalance" runat="server" /> 元）
        <asp:LinkButton ID="lbtSubmitBack" runat="server" OnClick="lbtSubmitBack_Click1">确认支持</asp:LinkButton>
    </p>
    <p><asp:Label ID="lblErrorMessage" runat="server" ForeColor="Red" /></p>

    <h2>管理我的支持</h2>
    <p>
        账户余额：<asp:Label ID="lblAccountBalanceForManagement" runat="server" /> 元<br />
        取消对“<asp:Label ID="lblProjectNameForCancel" runat="server" />”的
        <asp:Label ID="lblBackAmountForCancel" runat="server" /> 元支持，原因：
        <asp:TextBox ID="txtCancelReason" runat="server" />
        <asp:LinkButton ID="lbtnCancelBack" runat="server" OnClick="lbtnCancelBack_Click">取消支持</asp:LinkButton>
    </p>

    <h2>给 <asp:Label ID="lblProjectOwnerMessage" runat="server" /> 发消息</h2>
    <p>
        您的消息将发送给项目发起人 <asp:Label ID="lblProjectOwnerMessage1" runat="server" />：<br />
        <asp:TextBox ID="txtMessageContent" runat="server" TextMode="MultiLine" Rows="4" Columns="60" /><br />
        <asp:Button ID="btnSendMessage" runat="server" Text="发送" OnClick="btnSendMessage_Click" />
    </p>
</form>
</body>
</html>
