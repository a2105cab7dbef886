<%@ Control Language="C#" ClassName="ProjectTitle" %>
<script runat="server">
    private QuasaLia.WAModel.Projects.Project project;

    public QuasaLia.WAModel.Projects.Project Project
    {
        get { return project; }
        set
        {
            project = value;
            lblTitleProjectName.Text = value.ProjectName;
        }
    }
</script>
<h1><asp:Label ID="lblTitleProjectName" runat="server" /></h1>
