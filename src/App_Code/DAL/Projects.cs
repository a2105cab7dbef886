/*
 * Wraps DbHelper for the project tables, supplying each table's key column. Reads go through
 * GetModel and GetModelList, writes go through Insert and Update, and removing a notice
 * subscription is a parameterised DELETE.
 */
using System.Collections.Generic;
using System.Data;
using QuasaLia.WACommon.Utility;
using M = QuasaLia.WAModel.Projects;

namespace QuasaLia.WADAL.Projects
{
    public class Project
    {
        public M.Project GetModel(int projectId)
        {
            return DbHelper.GetModel<M.Project>("ProjectID", projectId);
        }
    }

    public class ProjectReward
    {
        public M.ProjectReward GetModel(int rewardId)
        {
            return DbHelper.GetModel<M.ProjectReward>("RewardID", rewardId);
        }

        public List<M.ProjectReward> GetModelList(string where)
        {
            return DbHelper.GetModelList<M.ProjectReward>(where);
        }
    }

    public class ProjectBack
    {
        public M.ProjectBack GetModel(int backId)
        {
            return DbHelper.GetModel<M.ProjectBack>("BackID", backId);
        }

        public List<M.ProjectBack> GetModelList(string where)
        {
            return DbHelper.GetModelList<M.ProjectBack>(where);
        }

        public DataSet GetList(string where)
        {
            DataSet set = new DataSet();
            // The DataTable from Select becomes the only table of a new DataSet.
            set.Tables.Add(DbHelper.Select<M.ProjectBack>(where));
            return set;
        }

        public DataTable GetBackListByUser(int userId)
        {
            return DbHelper.Select<M.ProjectBack>("UserID=@p0", userId);
        }

        public int Add(M.ProjectBack back)
        {
            // The database assigns BackID, and the id it gives the new row is returned.
            return DbHelper.Insert(back, "BackID");
        }

        public void Update(M.ProjectBack back)
        {
            DbHelper.Update(back, "BackID");
        }
    }

    public class ProjectNoticeSubscribe
    {
        public void Add(M.ProjectNoticeSubscribe model)
        {
            // There is no generated key, so all three columns, CreatedTime included, come from the
            // model.
            DbHelper.Insert(model, null);
        }

        public void Delete(int projectId, int userId)
        {
            DbHelper.Execute("DELETE FROM ProjectNoticeSubscribe WHERE ProjectID=@p0 AND UserID=@p1", projectId, userId);
        }
    }
}
