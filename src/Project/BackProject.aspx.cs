/*
 * Lets a signed-in user pledge money to a project, change an existing pledge, or cancel it, moving
 * the amount out of or back into their account balance. On first load, Page_Load uses the
 * ProjectID, RewardID and BackID query values to choose add or edit mode. It stores that mode in
 * hiddenMode, keeps the IDs in ViewState so postbacks can read them, and binds the reward choices
 * through ShowRewards. The submit and cancel handlers rebuild their work from ViewState and the
 * hidden fields. Each one writes the pledge, balance, ledger entry and notice subscription inside
 * one TransactionScope, sends a templated email, then redirects. RewardModel is the row type bound
 * to the reward repeater.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using QuasaLia.WAModel.Projects;
using QuasaLia.WAModel.Users;
using System.Transactions;
using Bingo.Infrastructure.Emails;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Net.Mail;
using QuasaLia.WACommon.Log;
using WACommon.Web;
using QuasaLia.WACommon.Utility;
using WACustomControl;

public partial class Project_BackProject : BasePage, System.Web.SessionState.IRequiresSessionState
{
    #region Properties
    /// <summary>
    /// Data-access objects are created once per page instance, and every handler and helper below
    /// shares them.
    /// </summary>
    private QuasaLia.WADAL.Projects.Project projectDAL = new QuasaLia.WADAL.Projects.Project();
    private QuasaLia.WADAL.Users.User userDAL = new QuasaLia.WADAL.Users.User();
    private QuasaLia.WADAL.Common.Location locDAL = new QuasaLia.WADAL.Common.Location();
    private QuasaLia.WADAL.Projects.ProjectReward rewardDAL = new QuasaLia.WADAL.Projects.ProjectReward();
    private QuasaLia.WADAL.Projects.ProjectBack backDAL = new QuasaLia.WADAL.Projects.ProjectBack();
    private QuasaLia.WADAL.Users.Active activeDAL = new QuasaLia.WADAL.Users.Active();
    private QuasaLia.WADAL.Users.Message msgDAL = new QuasaLia.WADAL.Users.Message();
    private QuasaLia.WADAL.Users.UserTransaction transDAL = new QuasaLia.WADAL.Users.UserTransaction();
    /// <summary>
    /// Kept in ViewState so it survives postbacks; 0 means no project has been resolved yet. The
    /// setter is the only writer, so the stored value always parses as an integer.
    /// </summary>
    private int ProjectID
    {
        get
        {
            if (ViewState["ProjectID"] != null)
            {
                return int.Parse(ViewState["ProjectID"].ToString());
            }
            return 0;
        }
        set
        {
            ViewState["ProjectID"] = value;
        }
    }

    /// <summary>
    /// Id of the user's active pledge on this project, or 0. The submit handler treats 0 as "create
    /// a new pledge" and any other value as "update this pledge".
    /// </summary>
    public int BackID
    {
        get
        {
            if (ViewState["BackID"] != null)
            {
                return int.Parse(ViewState["BackID"].ToString());
            }
            return 0;
        }
        set
        {
            ViewState["BackID"] = value;
        }
    }

    /// <summary>
    /// Reward id from the query string, kept as text and empty when absent. ShowRewards runs
    /// int.Parse on it whenever it is non-empty, so a non-numeric value throws there.
    /// </summary>
    public String RewardID
    {
        get
        {
            if (ViewState["RewardID"] != null)
            {
                return ViewState["RewardID"].ToString();
            }
            return String.Empty;
        }
        set
        {
            ViewState["RewardID"] = value;
        }
    }
    #endregion

    #region Page Events
    protected void Page_Load(object sender, EventArgs e)
    {
        // Setup runs only on first load; postbacks depend on what was saved in ViewState and the
        // hidden fields here.
        if (!IsPostBack)
        {
            if (!CurrentUser.IsAuthenticated)
            {
                // Redirect with its default endResponse ends the request, so an anonymous user
                // never reaches the lookups below.
                Response.Redirect("../Account/Login.aspx?MainTab=UserLogin");
            }

            // A ProjectID with no RewardID always opens add mode, even if a BackID is also present
            // in the query.
            if (Request["ProjectID"] != null
                && (Request["RewardID"]==null ||Request["RewardID"].Length<=0))
            {
                InitAddBack(Request["ProjectID"]);
            }
            else
            {
                // Reached when ProjectID is missing or a non-empty RewardID is given; an explicit
                // BackID is checked first and wins over RewardID.
                if (Request["BackID"] != null)
                {
                    InitEditBack(Request["BackID"]);
                }
                else if ((Request["RewardID"] != null  && Request["RewardID"].Length > 0) 
                    && (Request["ProjectID"] != null && Request["ProjectID"].Length > 0))
                {
                    RewardID = Request["RewardID"];
                    int requestProjectId;
                    // On a parse failure requestProjectId stays 0, so the query below matches
                    // nothing and the add path is taken.
                    int.TryParse(Request["ProjectID"], out requestProjectId);
                    // Counts the user's active pledges on the project: exactly one opens edit mode
                    // on it, none opens add mode, and more than one is reported as an error.
                    List<ProjectBack> backList = backDAL.GetModelList("Status='" + BackStatus.NORMAL.ToString() + "' AND ProjectID=" + requestProjectId + " AND UserID=" + CurrentUser.UserId);
                    if (backList.Count == 1)
                    {
                        BackID = backList[0].BackID;
                        InitEditBack(BackID.ToString());
                    }
                    else if (backList.Count <= 0)
                    {
                        InitAddBack(Request["ProjectID"]);
                    }
                    else
                    {                        
                        // With several active pledges, neither init method runs, so ProjectID
                        // stays 0 and the reward list stays unbound.
                        Logger.WriteErrorLog("用户" + CurrentUser.DisplayName + "对项目有多个承诺," + System.DateTime.Now.ToString());
                        this.lblErrorMessage.Text="用户" + CurrentUser.DisplayName + "对项目有多个承诺," + System.DateTime.Now.ToString();
                    }
                }
            }

            // Runs in every mode so the balance labels are always filled.
            ShowCurrentUserInfo();

            // ProjectID is whatever the init method stored, or 0. The header control and title are
            // set only when the lookup returns a project.
            Project project = projectDAL.GetModel(ProjectID);
            if (project != null)
            {
                pt1.Project = project;
                Title = project.ProjectName + "- ixlenex";
            }
        }
    }

    /// <summary>
    /// Loads an existing pledge for editing. It sets BackID and ProjectID in ViewState, fills the
    /// owner, project and reward sections, and pre-fills the amount and cancel-dialog labels. Any
    /// failure is logged and shown as a script alert.
    /// </summary>
    private void InitEditBack(string backID)
    {
        try
        {
            hiddenMode.Value = "update";
            this.lbtnCancelBack.Visible = true;

            int iBackID = 0;
            ProjectBack back = null;

            if (int.TryParse(backID, out iBackID))
            {
                back = backDAL.GetModel(iBackID);
            }

            // Only the pledge's own user may edit it; a missing, unparsable or foreign id falls to
            // the alert branch.
            if (back != null && back.UserID == CurrentUser.UserId)
            {
                this.BackID = iBackID;
                // Any null Value or missing project throws here and is caught below, which logs it
                // and raises the alert.
                Project project = projectDAL.GetModel(back.ProjectID.Value);
                // ProjectID must be set before ShowProject, because that method builds its link
                // from this property.
                this.ProjectID = project.ProjectID;
                User u = userDAL.GetModel(project.UserID);

                ShowUserInfo(u);
                ShowProject(project);
                // Passes the pledge's current reward so ShowRewards can preselect it and store its
                // description.
                ShowRewards(project, back.RewardID.Value);
                txtBackAmount.Text = back.Amount.ToString();
                // Keeps the amount as it was before editing in a hidden field for the page to
                // compare against.
                this.hiddenBeforeEditBackAmount.Value = back.Amount.Value.ToString();

                // Item 0 is the no-reward entry that ShowRewards always adds first.
                GroupRadioButton rewardItem = (GroupRadioButton)this.repeaterReward.Items[0].FindControl("rbRewardItem");
                rewardItem.Checked = true;

                lblProjectNameForCancel.Text = project.ProjectName;
                // Formatted to two decimals for the cancel dialog, e.g. 30 becomes "30.00".
                lblBackAmountForCancel.Text = back.Amount.Value.ToString("0.00");
            }
            else
            {
                // Registers a one-time alert script under the key "erroralert".
                this.Page.ClientScript.RegisterClientScriptBlock(typeof(Page), "erroralert", "<script>alert('页面出错，请联系管理员！');</script>");
            }
        }
        catch (Exception err)
        {
            Logger.WriteErrorLog("修改支持页面出错:" + err);
            this.Page.ClientScript.RegisterClientScriptBlock(typeof(Page), "erroralert", "<script>alert('页面出错，请联系管理员！');</script>");
        }
    }

    /// <summary>
    /// Prepares add mode. It reads the ProjectID query value, stores it in ViewState, and shows the
    /// owner, project and full reward list with the no-reward entry checked.
    /// </summary>
    private void InitAddBack(string projectID)
    {
        try
        {
            hiddenMode.Value = "add";
            lbtnCancelBack.Visible = false;

            int projectId = 0;

            if (int.TryParse(Request["ProjectID"], out projectId))
            {
                ProjectID = projectId;
                Project project = projectDAL.GetModel(ProjectID);
                // A project id with no matching project throws here, and the catch below turns
                // that into the alert.
                User u = userDAL.GetModel(project.UserID);

                ShowUserInfo(u);
                ShowProject(project);
                // Passing 0 makes the no-reward entry the checked one.
                ShowRewards(project, 0);
            }
            else
            {
                this.Page.ClientScript.RegisterClientScriptBlock(typeof(Page), "erroralert", "<script>alert('页面出错，请联系管理员！');</script>");
            }
        }
        catch (Exception err)
        {
            Logger.WriteErrorLog("新增支持页面出错:" + err);
            this.Page.ClientScript.RegisterClientScriptBlock(typeof(Page), "erroralert", "<script>alert('页面出错，请联系管理员！');</script>");
        }
    }

    /// <summary>
    /// Both balance labels show the same value to two decimals, e.g. 12.5 becomes "12.50".
    /// </summary>
    private void ShowCurrentUserInfo()
    {
        User user = userDAL.GetModel(CurrentUser.UserId);
        this.lblAccountBalance.Text = user.Balance.ToString("0.00");
        this.lblAccountBalanceForManagement.Text = user.Balance.ToString("0.00");
    }

    /// <summary>
    /// Builds the rows for the reward repeater. The first row is a no-reward entry with id 0,
    /// checked only when rewardId is 0. Each project reward follows, with a status of "AVAILABLE"
    /// or "NONE" and a checked flag.
    /// </summary>
    private void ShowRewards(Project project, int rewardId)
    {
        List<RewardModel> rewardList = new List<RewardModel>();
        RewardModel noReward;
        if (rewardId == 0) 
        {
            noReward = new RewardModel(0, "没有奖励", "不，谢谢。我只想帮助这个项目。", "AVAILABLE", true);
        }            
        else
        {
            noReward = new RewardModel(0, "没有奖励", "不，谢谢。我只想帮助这个项目。", "AVAILABLE", false);
        }

        rewardList.Add(noReward);

        List<ProjectReward> rewards = rewardDAL.GetModelList("ProjectID=" + project.ProjectID);

        foreach (ProjectReward reward in rewards)
        {
            string projectRewardStatus = "AVAILABLE";
            int? quantity = reward.Quantity;
            // Counts active pledges on this reward by filtering the returned table's rows by
            // status in memory.
            int currentBackCount = backDAL.GetList("RewardID=" + reward.RewardID).Tables[0].Select("Status='" + BackStatus.NORMAL.ToString() + "'").Length;
            // A null Quantity means unlimited. For example, a quantity of 5 with 5 active pledges
            // marks the reward "NONE".
            if (quantity <= currentBackCount && quantity != null)
            {
                projectRewardStatus = "NONE";
            }

            bool checkedRadioBox = false;

            // Edit-mode preselection applies only when no RewardID came from the query. It also
            // records the original description and selected id in hidden fields.
            if (reward.RewardID == rewardId && RewardID.Length<=0)
            {
                this.hiddenBeforeEditRewardDesc.Value = reward.Description;
                checkedRadioBox = true;
                this.hiddenSelectedRewardID.Value = reward.RewardID.ToString();

            }
            else if (RewardID.Length > 0 && reward.RewardID == int.Parse(RewardID))
            {
                // A RewardID from the query string selects that reward and writes it into the
                // hidden selection field that SetBack later reads.
                checkedRadioBox = true;
                this.hiddenSelectedRewardID.Value = RewardID;
            }

            // A sold-out reward stays unchecked unless it is the pledge's current reward. For
            // example, a sold-out reward 7 requested by query while the pledge holds reward 3 ends
            // up unchecked.
            if (reward.RewardID != rewardId && projectRewardStatus == "NONE")
            {
                checkedRadioBox = false;
            }

            // The amount is passed as text so it shares the Amount column with the no-reward row's
            // label.
            rewardList.Add(new RewardModel(reward.RewardID, reward.Amount.Value.ToString(), reward.Description, projectRewardStatus, checkedRadioBox));
        }

        this.repeaterReward.DataSource = rewardList;
        this.repeaterReward.DataBind();
    }

    private void ShowUserInfo(User user)
    {
        lblProjectOwner2.Text = user.NickName;

        lblProjectOwnerMessage.Text = user.NickName;

        lblProjectOwnerMessage1.Text = user.NickName;
    }

    /// <summary>
    /// Sends a message from the current user to the project's owner, tagged with the project in
    /// ViewState. Anonymous users are sent to the login page.
    /// </summary>
    protected void btnSendMessage_Click(object sender, EventArgs e)
    {
        if (CurrentUser.IsAuthenticated)
        {
            Message msg = new Message();
            msg.Content = txtMessageContent.Text;
            msg.CreatedBy = CurrentUser.DisplayName;
            msg.CreatedTime = DateTime.Now;
            msg.From = CurrentUser.UserId;
            msg.MsgCategory = MessageCategory.SYSTEM.ToString();
            msg.Status = MessageStatus.NORMAL.ToString();
            msg.ProjectId = ProjectID;
            Project project = projectDAL.GetModel(ProjectID);
            // Without a project there is no recipient, so the message is not saved.
            if (project == null)
            {
                this.lblErrorMessage.Text = "发送消息出错，请联系管理员。";
                return;
            }
            msg.To = project.UserID;

            msgDAL.Add(msg);

            // Clearing the box after the save keeps a repeated click from resending the same text
            // unchanged.
            this.txtMessageContent.Text = string.Empty;
        }
        else
        {
            Response.Redirect("../Account/Login.aspx?MainTab=UserLogin");
        }        
    }

    /// <summary>
    /// Fills the project name link, due date and thumbnail. The image name joins CreationCode,
    /// CategoryID and UserID with a size suffix; for example, code "A1", category 3 and user 42
    /// give "ProjectPics/A1342105x80.jpg".
    /// </summary>
    private void ShowProject(Project project)
    {
        string projectCode = project.CreationCode + project.CategoryID.ToString() + project.UserID.ToString();
        this.hylProjectName.Text = project.ProjectName;
        hylProjectName.NavigateUrl = "ProjectDetail.aspx?ProjectID=" + ProjectID;
        // DueDate.Value throws when the due date is null; the caller's catch handles it.
        lblProjectDueDate.Text = project.DueDate.Value.ToString();

        string imgProject = "ProjectPics/" + projectCode + "105x80.jpg";

        this.lblProjectImage1.ImageUrl = imgProject;
    }
    #endregion

    protected void repeaterReward_ItemCommand(object source, RepeaterCommandEventArgs e)
    {
    }

    #region Private Method
    /// <summary>
    /// Copies the pledge's amount and project into a ledger entry as a BACK expense for the current
    /// user, with the project name read through the ProjectID property. It appends a marker to
    /// Remark when the user has no pledge rows yet. Callers may then overwrite type, status or
    /// remark.
    /// </summary>
    private void SetTransaction(ProjectBack back, UserTransaction trans)
    {
        trans.Amount = back.Amount;
        trans.CreatedBy = CurrentUser.DisplayName;
        trans.CreateTime = DateTime.Now;
        trans.ProjectID = back.ProjectID;

        Project proj = projectDAL.GetModel(ProjectID);
        trans.ProjectName = proj.ProjectName;

        // In the add path this runs before the new pledge is inserted, so a user's first pledge
        // still sees zero rows and gets the marker.
        if (backDAL.GetBackListByUser(CurrentUser.UserId).Rows.Count <= 0)
        {
            trans.Remark += ";成为微天使";
        }

        trans.TransactionCategory = UserTransactionCategory.EXPENSE.ToString();
        trans.TransactionStatus = UserTransactionStatus.NORMAL.ToString();
        trans.TransactionType = UserTransactionType.BACK.ToString();
        trans.UserID = CurrentUser.UserId;
    }

    /// <summary>
    /// Writes the form values into a pledge: the hidden selected reward (empty becomes 0), the
    /// trimmed amount, the ViewState project, the current user, active status and the current time.
    /// Invalid or non-positive amounts throw FormatException, and the calling handler catches it.
    /// </summary>
    private void SetBack(ProjectBack back)
    {
        string rewardId = hiddenSelectedRewardID.Value;

        if (rewardId.Length <= 0)
        {
            rewardId = "0";
        }

        // decimal.Parse also throws FormatException on text such as "abc", so both bad input cases
        // reach the same catch.
        back.Amount = decimal.Parse(txtBackAmount.Text.Trim());
        if (back.Amount <= 0)
        {
            throw new FormatException("支持金额必须大于0：" + back.Amount);
        }
        back.ProjectID = this.ProjectID;
        back.RewardID = int.Parse(rewardId);
        back.Status = BackStatus.NORMAL.ToString();
        back.UserID = CurrentUser.UserId;
        back.BackTime = DateTime.Now;
    }
    #endregion

    #region Back Project and cancel back project

    /// <summary>
    /// Cancels the user's active pledge. It removes the notice subscription, refunds the amount to
    /// the balance, marks the pledge cancelled and records a RETURN ledger entry, all in one
    /// transaction, then emails the user.
    /// </summary>
    protected void lbtnCancelBack_Click(object sender, EventArgs e)
    {
        try
        {
            if (CurrentUser.IsAuthenticated)
            {
                ProjectBack back = backDAL.GetModel(this.BackID);
                // Only an active pledge owned by the current user can be cancelled, which also
                // stops a repeated cancel from refunding twice.
                if (back == null || back.UserID != CurrentUser.UserId || back.Status != BackStatus.NORMAL.ToString())
                {
                    this.lblErrorMessage.Text = "取消项目出错，请联系管理员。";
                    return;
                }
                back.Status = BackStatus.CANCEL.ToString();

                User currentUser = userDAL.GetModel(CurrentUser.UserId);

                UserTransaction transModel = new UserTransaction();
                transModel.TransactionID = Guid.NewGuid().ToString();
                // SetTransaction fills the shared fields first; the next three lines then replace
                // its BACK type, status and remark.
                SetTransaction(back, transModel);
                transModel.TransactionType = UserTransactionType.RETURN.ToString();
                transModel.TransactionStatus = UserTransactionStatus.NOTSEND.ToString();
                transModel.Remark = "取消承诺" + txtCancelReason.Text.Trim();

                Project project = projectDAL.GetModel(back.ProjectID.Value);
                User owner = userDAL.GetModel(project.UserID);

                // The cast throws when RewardID is null. When the lookup returns null, the email
                // uses the no-reward text instead.
                ProjectReward reward = rewardDAL.GetModel((int)back.RewardID);

                // If any step throws before Complete, disposing the scope rolls back the
                // subscription removal, refund, status change and ledger row together.
                using (TransactionScope scope = new TransactionScope())
                {
                    CancelProjectNotice();

                    // Refund example: a balance of 100 with a 30 pledge becomes 130.
                    currentUser.Balance += back.Amount.Value;
                    userDAL.Update(currentUser);
                    backDAL.Update(back);
                    transDAL.Add(transModel);

                    BingoEmail email = MailServer.Instance.CreateBingoEmail("no-reply");
                    MailAddress to = new MailAddress(currentUser.Email, currentUser.NickName);
                    Dictionary<string, string> parms = new Dictionary<string, string>();
                    parms.Add("projectName", project.ProjectName);
                    parms.Add("msgContent", project.CancelEmail);
                    parms.Add("messageId", "");
                    parms.Add("prjUserName", owner.NickName);
                    if (reward == null)
                    {
                        parms.Add("rewardInfo", "不，谢谢。我只想帮助这个项目。");
                    }
                    else
                    {
                        parms.Add("rewardInfo", reward.Description);
                    }
                    parms.Add("amount", back.Amount.ToString());

                    // Mail failures are only logged, so the database changes still commit.
                    try
                    {
                        email.Send(to, "ActionF", parms);
                    }
                    catch (Exception exp)
                    {
                        Logger.WriteErrorLog(exp);
                    }

                    scope.Complete();
                    // endResponse false lets the using block dispose the completed scope normally
                    // instead of aborting the thread inside it.
                    Response.Redirect("ProjectDetail.aspx?ProjectID=" + ProjectID, false);
                }
            }
            else
            {
                Response.Redirect("../Account/Login.aspx?MainTab=UserLogin");
            }
        }
        catch (Exception exp)
        {
            Logger.WriteErrorLog("取消项目出错，错误信息：" + exp);
            this.lblErrorMessage.Text = "取消项目出错，请联系管理员。";
        }
    }
    /// <summary>
    /// Removes the current user's notice subscription for the project held in ViewState.
    /// </summary>
    private void CancelProjectNotice()
    {
        QuasaLia.WADAL.Projects.ProjectNoticeSubscribe dal = new QuasaLia.WADAL.Projects.ProjectNoticeSubscribe();
        dal.Delete(ProjectID, CurrentUser.UserId);
    }

    #endregion

    /// <summary>
    /// Creates or updates the user's pledge, depending on whether an active one already exists.
    /// Both paths adjust the balance, ledger and notice subscription in one transaction and send an
    /// email, then go to the payment page with BackID.
    /// </summary>
    protected void lbtSubmitBack_Click1(object sender, EventArgs e)
    {
        try
        {
            Project project = projectDAL.GetModel(this.ProjectID);

            // Project owners cannot pledge to their own project.
            if (project.UserID == CurrentUser.UserId)
            {
                this.lblErrorMessage.Text = "您不能支持自己的项目。";
                return;
            }

            // Cancelled, failed or successful projects no longer accept pledges.
            if (project.Status == ProjectStatus.CANCEL.ToString() || project.Status == ProjectStatus.FAILURE.ToString()|| project.Status == ProjectStatus.SUCCESS.ToString())
            {
                this.lblErrorMessage.Text = "该项目已经结束，不能再进行支持。";
                return;
            }

            ProjectBack back = null;

            // Re-checks the database on every submit, so a page opened in add mode still updates a
            // pledge created meanwhile.
            List<ProjectBack> backs = backDAL.GetModelList("Status='" + BackStatus.NORMAL.ToString() + "' and ProjectID=" + ProjectID + " and UserID=" + CurrentUser.UserId);

            if (backs.Count > 0)
            {
                back = backs[0];
                BackID = back.BackID;
            }

            // Add new back
            if (this.BackID == 0)
            {
                // New pledge: SetBack throws before the scope opens if the amount is invalid, so
                // nothing is written.
                back = new ProjectBack();
                SetBack(back);

                using (TransactionScope scope = new TransactionScope())
                {
                    UserTransaction transModel = new UserTransaction();
                    // Runs before backDAL.Add so the first-pledge check in SetTransaction does not
                    // count the pledge being added.
                    SetTransaction(back, transModel);

                    // The new id is kept in ViewState and used for the redirect at the end.
                    this.BackID = backDAL.Add(back);

                    transModel.TransactionID = Guid.NewGuid().ToString();
                    transDAL.Add(transModel);

                    Active active = new Active();
                    active.ActiveTypeId = (int)ActiveType.BACK;
                    active.OccurDate = DateTime.Now;
                    active.ProjectId = ProjectID;
                    active.UserId = CurrentUser.UserId;

                    activeDAL.Add(active);

                    User user = userDAL.GetModel(CurrentUser.UserId);
                    // 如果账户中余额无支持时，设置为微天使
                    bool wasQuasaLia = user.QuasaLia;

                    // The earlier flag value is saved above so the email can tell a first-time
                    // backer from a returning one.
                    if (!user.QuasaLia)
                    {
                        user.QuasaLia = true;
                    }
                    // Deducts the pledge, e.g. a balance of 100 with a 30 pledge becomes 70.
                    user.Balance = user.Balance - back.Amount.Value;
                    userDAL.Update(user);

                    // Subscribes the user to project notices as part of the same transaction.
                    AddProjectNotice();

                    // Stores the project's BackEmail text as a system message from the owner to
                    // the backer.
                    Message projUserMessage = new Message();
                    projUserMessage.Content = project.BackEmail;
                    projUserMessage.CreatedBy = "system";
                    projUserMessage.CreatedTime = DateTime.Now;
                    projUserMessage.From = project.UserID;
                    projUserMessage.MsgCategory = MessageCategory.SYSTEM.ToString();
                    projUserMessage.ProjectId = project.ProjectID;
                    projUserMessage.ProposalId = null;
                    projUserMessage.Status = MessageStatus.NORMAL.ToString();
                    projUserMessage.To = back.UserID.Value;
                    msgDAL.Add(projUserMessage);

                    BingoEmail email = MailServer.Instance.CreateBingoEmail("no-reply");
                    // RewardID is never null here because SetBack always assigns it, with 0 for no
                    // reward.
                    ProjectReward backReward = rewardDAL.GetModel(back.RewardID.Value);
                    Project backProject = projectDAL.GetModel(back.ProjectID.Value);
                    User projectUser = userDAL.GetModel(backProject.UserID);
                    string mailActionId = "ActionD";
                    MailAddress to = new MailAddress(user.Email, user.NickName);

                    Dictionary<string, string> parms = new Dictionary<string, string>();
                    if (backReward == null)
                    {
                        parms.Add("rewardInfo", "不，谢谢。我只想帮助这个项目。");
                    }
                    else
                    {
                        parms.Add("rewardInfo", backReward.Description);
                    }
                    parms.Add("backAmount", back.Amount.ToString());
                    parms.Add("projectId", backProject.ProjectID.ToString());
                    parms.Add("projectName", backProject.ProjectName);
                    parms.Add("projectUserName", projectUser.NickName);

                    // First-time backers get template ActionD with the due date and a 140x105
                    // image URL built from the WASite setting. Returning backers get ActionE with
                    // the project's BackEmail text.
                    if (!wasQuasaLia)
                    {
                        parms.Add("dueDate", backProject.DueDate.Value.ToString("yyyy年MM月dd日"));
                        string projectCode = backProject.CreationCode + backProject.CategoryID.ToString() + backProject.UserID.ToString();
                        string baseurl = System.Configuration.ConfigurationManager.AppSettings["WASite"];
                        string backProjectPics = String.Format("{0}/project/projectpics/{1}140x105.jpg", baseurl, projectCode);
                        parms.Add("projectImage", backProjectPics);
                    }
                    else
                    {
                        mailActionId = "ActionE";

                        parms.Add("msgContent", backProject.BackEmail);
                    }   

                    MailAddress projectOwner = new MailAddress(projectUser.Email, projectUser.NickName);

                    try
                    {
                        email.Send(to, mailActionId, parms);
                    }
                    catch (Exception exp)
                    {
                        Logger.WriteErrorLog(exp);
                    }

                    scope.Complete();
                }
            }
            else
            {
                // Update path: the pledge is reloaded and must still be active and owned by the
                // current user.
                back = backDAL.GetModel(this.BackID);
                if (back == null || back.UserID != CurrentUser.UserId || back.Status != BackStatus.NORMAL.ToString())
                {
                    this.lblErrorMessage.Text = "支持项目出错，请联系管理员。";
                    return;
                }

                UserTransaction transModel = new UserTransaction();
                transModel.TransactionID = Guid.NewGuid().ToString();
                transModel.Remark = "更新支持，上次支持金额为：" + back.Amount.Value;

                // Collects every existing BACK ledger row for this user and project. Inside the
                // scope they are deleted and replaced by one new row for the updated amount.
                List<UserTransaction> transList = transDAL.GetModelList("TransactionType='" + UserTransactionType.BACK.ToString() + "' AND ProjectID=" + ProjectID + " AND UserID=" + CurrentUser.UserId);

                User user = userDAL.GetModel(CurrentUser.UserId);
                // Refunds the old amount in memory before SetBack replaces it, and the new amount
                // is subtracted later. For example, a balance of 70 with an old 30 and a new 50
                // gives 100, then 50.
                user.Balance = user.Balance + back.Amount.Value;

                // The clone keeps the old amount and reward for the email after SetBack overwrites
                // the pledge.
                ProjectBack oldBack = (ProjectBack)back.Clone();

                Project proj = projectDAL.GetModel((int)back.ProjectID);
                User projUser = userDAL.GetModel(proj.UserID);

                // Also resets BackTime, so an edited pledge carries the edit time.
                SetBack(back);
               
                // Remark is already set to the previous amount, so SetTransaction can only append
                // to it.
                SetTransaction(back, transModel);

                using (TransactionScope scope = new TransactionScope())
                {
                    backDAL.Update(back);

                    user.Balance = user.Balance - back.Amount.Value;
                    userDAL.Update(user);

                    foreach (UserTransaction tran in transList)
                    {
                        transDAL.Delete(tran.TransactionID);
                    }

                    transDAL.Add(transModel);

                    AddProjectNotice();

                    BingoEmail email = MailServer.Instance.CreateBingoEmail("no-reply");
                    MailAddress to = new MailAddress(user.Email, user.NickName);

                    // Both rewards are looked up so the email can show the before and after
                    // choice, using the no-reward text when a lookup returns null.
                    ProjectReward oldReward = rewardDAL.GetModel((int)oldBack.RewardID);
                    ProjectReward reward = rewardDAL.GetModel((int)back.RewardID);

                    Dictionary<string, string> parms = new Dictionary<string, string>();
                    parms.Add("projectName", proj.ProjectName);
                    parms.Add("prjUserName", projUser.NickName);
                    parms.Add("oldAmount", oldBack.Amount.ToString());
                    parms.Add("newAmount", back.Amount.ToString());
                    if (oldReward == null)
                    {
                        parms.Add("oldRewardInfo", "不，谢谢。我只想帮助这个项目。");
                    }
                    else
                    {
                        parms.Add("oldRewardInfo", oldReward.Description);
                    }
                    if (reward == null)
                    {
                        parms.Add("newRewardInfo", "不，谢谢。我只想帮助这个项目。");
                    }
                    else
                    {
                        parms.Add("newRewardInfo", reward.Description);
                    }

                    try
                    {
                        email.Send(to, "ActionM", parms);
                    }
                    catch (Exception exp)
                    {
                        Logger.WriteErrorLog(exp);
                    }
                    scope.Complete();
                }
            }

            // Both paths redirect to the payment page with the pledge id; endResponse false keeps
            // the redirect outside the catch below.
            Response.Redirect("Payforback.aspx?BackID=" + this.BackID, false);
        }
        catch (Exception exp)
        {
            // Any failure, including an invalid amount, lands here; a scope left without Complete
            // is rolled back when disposed.
            Logger.WriteErrorLog("支持项目出错，错误信息：" + exp);
            this.lblErrorMessage.Text = "支持项目出错，请联系管理员。";
        }
    }

    /// <summary>
    /// Adds a notice subscription for the current user on the ViewState project. Both submit paths
    /// call it, so an update adds another row as well.
    /// </summary>
    private void AddProjectNotice()
    {
        QuasaLia.WADAL.Projects.ProjectNoticeSubscribe dal = new QuasaLia.WADAL.Projects.ProjectNoticeSubscribe();

        ProjectNoticeSubscribe model = new ProjectNoticeSubscribe();
        model.CreatedTime = DateTime.Now;
        model.ProjectID = ProjectID;
        model.UserID = CurrentUser.UserId;
        dal.Add(model);
    }
}

/// <summary>
/// One row of the reward repeater. Amount is text so the no-reward row can carry a label instead of
/// a number. Status is "AVAILABLE" or "NONE", and IsChecked marks the preselected radio button.
/// </summary>
public class RewardModel
{
    public RewardModel(int rewardId, string amount, string description, string status, bool isChecked)
    {
        this.RewardID = rewardId;
        this.Amount = amount;
        this.Description = description;
        this.Status = status;
        this.IsChecked = isChecked;
    }

    public int RewardID
    { get; set; }

    public string Amount
    { get; set; }

    public string Description
    { get; set; }

    public string Status
    { get; set; }

    public bool IsChecked
    { get; set; }
}
