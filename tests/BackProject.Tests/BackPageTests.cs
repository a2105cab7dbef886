/*
 * Drives the back page over HTTP. Each test signs a member in through Browser, loads or posts the
 * page, and then checks rows through Site.Sql and sent mail through Site.Mails. The Site fixture
 * starts once per class, but xUnit builds a new instance for every test. As a result, each test
 * begins from the sample database, an empty mail folder and a fresh cookie jar.
 */
using System.Net;
using Xunit;

/// <summary>
/// The back page's jobs, run as a browser runs them against the started site. Sample data (stubs/sample.sql):
/// project 1 of member 1 is open, with reward 1 and reward 2 (sold out to member 3); project 2 has ended;
/// member 2 has never backed; member 3 backs project 1 (backing 1, reward 2, 200); member 4 has backed before.
/// </summary>
public class BackPageTests : IClassFixture<Site>
{
    /// <summary>
    /// Label of the no-reward choice, shown both on the page and in the mail for a backing without
    /// a reward.
    /// </summary>
    private const string NoReward = "不，谢谢。我只想帮助这个项目。";
    private readonly Site site;
    private readonly Browser browser;

    public BackPageTests(Site site)
    {
        this.site = site;
        site.Reset();
        browser = new Browser(site.Port);
    }

    private async Task<Page> Submit(int userId, string query, string amount, string rewardId)
    {
        await browser.SignIn(userId);
        // Loading the page first supplies the form's hidden fields, such as view state, which the
        // post must send back.
        Page page = await browser.Get("/Project/BackProject.aspx?" + query);
        // __EVENTTARGET names the link button whose click the server raises. An empty reward id
        // means no reward.
        return await browser.PostBack("/Project/BackProject.aspx?" + query, page, ("txtBackAmount", amount),
            ("hiddenSelectedRewardID", rewardId), ("__EVENTTARGET", "lbtSubmitBack"));
    }

    [Fact]
    public async Task OpeningTheBackPageShowsTheProjectItsRewardsAndTheBalance()
    {
        Page anonymous = await browser.Get("/Project/BackProject.aspx?ProjectID=1");
        Assert.Equal("/Account/Login.aspx?MainTab=UserLogin", anonymous.Location);

        await browser.SignIn(2);
        Page unknown = await browser.Get("/Project/BackProject.aspx?ProjectID=abc");
        Assert.Equal(HttpStatusCode.OK, unknown.Status);
        // A ProjectID that is not a number still returns the page, with a script alert instead of
        // an error status.
        Assert.Contains("alert('页面出错，请联系管理员！')", unknown.Html);
        Page page = await browser.Get("/Project/BackProject.aspx?ProjectID=1");
        Assert.Matches(@"<title>\s*太阳能台灯- ixlenex\s*</title>", page.Html);
        Assert.Contains(@"href=""ProjectDetail.aspx?ProjectID=1"">太阳能台灯", page.Html);
        Assert.Contains(@"src=""ProjectPics/P202631105x80.jpg""", page.Html);
        Assert.Contains("2027", page.Text("lblProjectDueDate"));
        Assert.Equal("阿杰", page.Text("lblProjectOwner2"));
        Assert.Equal("1000.00", page.Text("lblAccountBalance"));
        Assert.Equal("add", page.Text("hiddenMode"));
        // (?s) lets . match across lines, so this checks the order of the choices: no reward, then
        // reward 1 at 50, then reward 2 at 200. Reward 2's tag must carry disabled before
        // data-reward, and it is marked sold out.
        Assert.Matches("(?s)>没有奖励<.*" + NoReward + ".*>50<.*一盏太阳能台灯.*disabled[^>]*data-reward=\"2\".*>200<.*台灯礼盒（限量一份）（已售完）", page.Html);
    }

    [Fact]
    public async Task OpeningFromARewardChoosesItOrOpensTheMembersBacking()
    {
        await browser.SignIn(2);
        Page add = await browser.Get("/Project/BackProject.aspx?ProjectID=1&RewardID=1");
        Assert.Equal("add", add.Text("hiddenMode"));
        // A member with no backing opens in add mode, with the reward from the query already
        // chosen.
        Assert.Equal("1", add.Text("hiddenSelectedRewardID"));

        await browser.SignIn(3);
        Page edit = await browser.Get("/Project/BackProject.aspx?ProjectID=1&RewardID=1");
        Assert.Equal("update", edit.Text("hiddenMode"));
        Assert.Equal("200", edit.Text("txtBackAmount"));
        // Member 3 already backs project 1, so the page opens in update mode with the backed
        // amount filled in. The chosen reward still follows the query's 1 rather than the
        // backing's 2.
        Assert.Equal("1", edit.Text("hiddenSelectedRewardID"));
    }

    [Fact]
    public async Task OpeningABackingFillsItForChangingOrCancelling()
    {
        await browser.SignIn(3);
        Page page = await browser.Get("/Project/BackProject.aspx?BackID=1");
        Assert.Equal("200", page.Text("txtBackAmount"));
        Assert.Equal("2", page.Text("hiddenSelectedRewardID"));
        Assert.Matches(@"checked=""checked""[^>]*data-reward=""2""", page.Html);
        Assert.Contains("__doPostBack(&#39;lbtnCancelBack&#39;", page.Html);
        Assert.Equal("太阳能台灯", page.Text("lblProjectNameForCancel"));
        Assert.Equal("200.00", page.Text("lblBackAmountForCancel"));
    }

    [Fact]
    public async Task BackingAProjectWritesTheBackingAndMailsActionDToANewAngel()
    {
        Page done = await Submit(2, "ProjectID=1", "100", "1");

        // The sample already holds backing 1, so the new backing gets id 2 and the member is sent
        // on to pay for it.
        Assert.Equal("/Project/Payforback.aspx?BackID=2", done.Location);
        // The comparison yields 1 when the stored time sorts after the literal, which proves a
        // time was written without pinning its value.
        Assert.Equal("1|2|1|100|NORMAL|1", site.Sql("SELECT ProjectID, UserID, RewardID, Amount, Status, BackTime > '2026' FROM ProjectBack WHERE BackID=2"));
        Assert.Equal("BACK|EXPENSE|NORMAL|太阳能台灯|100|1", site.Sql("SELECT TransactionType, TransactionCategory, TransactionStatus, ProjectName, Amount, ProjectID FROM UserTransaction WHERE UserID=2"));
        Assert.Equal("1|1", site.Sql("SELECT ActiveTypeId, ProjectId FROM Active WHERE UserId=2"));
        // Member 2's balance falls from 1000 to 900, and the first backing sets the QuasaLia flag.
        Assert.Equal("900|1", site.Sql("SELECT Balance, QuasaLia FROM \"User\" WHERE UserID=2"));
        Assert.Equal("1", site.Sql("SELECT COUNT(*) FROM ProjectNoticeSubscribe WHERE ProjectID=1 AND UserID=2"));
        Assert.Equal("1|2|1|感谢您的支持，台灯将在项目成功后寄出。|SYSTEM|NORMAL", site.Sql("SELECT \"From\", \"To\", ProjectId, Content, MsgCategory, Status FROM Message"));
        string mail = Assert.Single(site.Mails());
        Assert.Contains("<xiaoming@example.com>", mail);
        Assert.Contains("100 元支持了 阿杰 的项目“太阳能台灯”", mail);
        Assert.Contains("回报：一盏太阳能台灯", mail);
        Assert.Contains("2027年03月31日", mail);
        // The mail's picture link is absolute, has a lower-cased path, and uses a larger size
        // suffix than the page's picture.
        Assert.Contains("http://127.0.0.1:8080/project/projectpics/P202631140x105.jpg", mail);
    }

    [Fact]
    public async Task BackingWithNoRewardAsAnAngelStoresRewardZeroAndMailsActionE()
    {
        Page done = await Submit(4, "ProjectID=1", "30", "");

        Assert.Equal("/Project/Payforback.aspx?BackID=2", done.Location);
        Assert.Equal("0|30", site.Sql("SELECT RewardID, Amount FROM ProjectBack WHERE UserID=4"));
        string mail = Assert.Single(site.Mails());
        Assert.Contains("回报：" + NoReward, mail);
        Assert.Contains("发起人的话：感谢您的支持，台灯将在项目成功后寄出。", mail);
        // Without a reward, the mail still carries the owner's words but leaves out the due-date
        // line.
        Assert.DoesNotContain("截止日期", mail);
    }

    [Fact]
    public async Task ChangingABackingGivesBackTheOldAmountTakesTheNewAndMailsActionM()
    {
        // Member 3 already backs project 1, so submitting again changes backing 1 instead of
        // adding a new one.
        Page done = await Submit(3, "ProjectID=1", "50", "1");

        Assert.Equal("/Project/Payforback.aspx?BackID=1", done.Location);
        Assert.Equal("1|50|NORMAL", site.Sql("SELECT RewardID, Amount, Status FROM ProjectBack WHERE UserID=3"));
        // Member 3's balance ends at 950 here and at 1000 after cancelling the 200 backing. So the
        // old 200 is returned before the new 50 is taken: 800 + 200 - 50 = 950.
        Assert.Equal("950", site.Sql("SELECT Balance FROM \"User\" WHERE UserID=3"));
        Assert.Equal("50|更新支持，上次支持金额为：200", site.Sql("SELECT Amount, Remark FROM UserTransaction WHERE UserID=3 AND TransactionType='BACK'"));
        string mail = Assert.Single(site.Mails());
        Assert.Contains("原金额：200 元，原回报：台灯礼盒（限量一份）", mail);
        Assert.Contains("新金额：50 元，新回报：一盏太阳能台灯", mail);
    }

    [Fact]
    public async Task BackingOnesOwnOrAnEndedProjectOrNoAmountIsRefusedAndChangesNothing()
    {
        // Snapshot covers every table a backing writes to, so one comparison shows that all four
        // refusals left no trace.
        string before = site.Snapshot();

        Assert.Equal("您不能支持自己的项目。", (await Submit(1, "ProjectID=1", "10", "1")).Text("lblErrorMessage"));
        Assert.Equal("该项目已经结束，不能再进行支持。", (await Submit(2, "ProjectID=2", "10", "3")).Text("lblErrorMessage"));
        Assert.Equal("支持项目出错，请联系管理员。", (await Submit(2, "ProjectID=1", "", "1")).Text("lblErrorMessage"));
        Assert.Equal("支持项目出错，请联系管理员。", (await Submit(2, "ProjectID=1", "-100", "1")).Text("lblErrorMessage"));
        Assert.Equal(before, site.Snapshot());
        Assert.Empty(site.Mails());
    }

    [Fact]
    public async Task CancellingABackingGivesItBackAndMailsActionFButOnlyForItsMember()
    {
        await browser.SignIn(3);
        // Member 3's page is kept so later posts can replay its form, cancel link and view state.
        Page page = await browser.Get("/Project/BackProject.aspx?BackID=1");
        string before = site.Snapshot();
        await browser.SignIn(2);
        // Signing in as member 2 replaces the session, so the same form is posted by someone who
        // does not own backing 1.
        Page refused = await browser.PostBack("/Project/BackProject.aspx?BackID=1", page, ("__EVENTTARGET", "lbtnCancelBack"));
        Assert.Equal("取消项目出错，请联系管理员。", refused.Text("lblErrorMessage"));
        Assert.Equal(before, site.Snapshot());

        await browser.SignIn(3);
        Page done = await browser.PostBack("/Project/BackProject.aspx?BackID=1", page,
            ("txtCancelReason", "不想要了"), ("__EVENTTARGET", "lbtnCancelBack"));

        Assert.Equal("/Project/ProjectDetail.aspx?ProjectID=1", done.Location);
        Assert.Equal("CANCEL", site.Sql("SELECT Status FROM ProjectBack WHERE BackID=1"));
        Assert.Equal("1000", site.Sql("SELECT Balance FROM \"User\" WHERE UserID=3"));
        // The refund is a RETURN transaction left unsent. Its remark is the fixed prefix followed
        // by the given reason.
        Assert.Equal("200|NOTSEND|取消承诺不想要了", site.Sql("SELECT Amount, TransactionStatus, Remark FROM UserTransaction WHERE TransactionType='RETURN'"));
        Assert.Equal("0", site.Sql("SELECT COUNT(*) FROM ProjectNoticeSubscribe WHERE UserID=3"));
        string mail = Assert.Single(site.Mails());
        Assert.Contains("<xiaohong@example.com>", mail);
        Assert.Contains("200 元已退回", mail);
        Assert.Contains("回报：台灯礼盒（限量一份）", mail);
        Assert.Contains("发起人的话：您已取消对太阳能台灯的支持。", mail);

        string cancelled = site.Snapshot();
        Page again = await browser.PostBack("/Project/BackProject.aspx?BackID=1", page, ("__EVENTTARGET", "lbtnCancelBack"));
        // Cancelling a second time is refused, and so is changing the cancelled backing. Neither
        // attempt alters the data.
        Assert.Equal("取消项目出错，请联系管理员。", again.Text("lblErrorMessage"));
        Page changed = await browser.PostBack("/Project/BackProject.aspx?BackID=1", page, ("txtBackAmount", "50"), ("__EVENTTARGET", "lbtSubmitBack"));
        Assert.Equal("支持项目出错，请联系管理员。", changed.Text("lblErrorMessage"));
        Assert.Equal(cancelled, site.Snapshot());
        // With its only backing cancelled, reward 2 is no longer shown as sold out.
        Assert.DoesNotContain("已售完", (await browser.Get("/Project/BackProject.aspx?ProjectID=1")).Html);
    }

    [Fact]
    public async Task WritingToTheOwnerStoresTheMessageAndEmptiesTheBox()
    {
        await browser.SignIn(2);
        Page page = await browser.Get("/Project/BackProject.aspx?ProjectID=1");
        // btnSendMessage is a submit button, so it is posted as a field carrying its text instead
        // of through __EVENTTARGET.
        Page sent = await browser.PostBack("/Project/BackProject.aspx?ProjectID=1", page,
            ("txtMessageContent", "台灯什么时候发货？"), ("btnSendMessage", "发送"));

        Assert.Equal(HttpStatusCode.OK, sent.Status);
        Assert.Equal("", sent.Text("txtMessageContent"));
        Assert.Equal("2|1|1|台灯什么时候发货？|SYSTEM|NORMAL|小明|1",
            site.Sql("SELECT \"From\", \"To\", ProjectId, Content, MsgCategory, Status, CreatedBy, CreatedTime > '2026' FROM Message"));

        Page unknown = await browser.Get("/Project/BackProject.aspx?ProjectID=abc");
        Page refused = await browser.PostBack("/Project/BackProject.aspx?ProjectID=abc", unknown,
            ("txtMessageContent", "还在吗？"), ("btnSendMessage", "发送"));
        Assert.Equal("发送消息出错，请联系管理员。", refused.Text("lblErrorMessage"));
        Assert.Equal("1", site.Sql("SELECT COUNT(*) FROM Message"));
    }
}
