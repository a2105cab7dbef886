/*
 * Gives the member tables the same DbHelper wrappers. User is read and rewritten whole by UserID.
 * Active, Message and UserTransaction rows are inserted with every property, so each of their
 * columns comes from the model.
 */
using System.Collections.Generic;
using QuasaLia.WACommon.Utility;
using M = QuasaLia.WAModel.Users;

namespace QuasaLia.WADAL.Users
{
    public class User
    {
        public M.User GetModel(int userId)
        {
            return DbHelper.GetModel<M.User>("UserID", userId);
        }

        public void Update(M.User user)
        {
            // Every property is written back, so any property left at its default overwrites the
            // stored value.
            DbHelper.Update(user, "UserID");
        }
    }

    public class Active
    {
        public void Add(M.Active active)
        {
            DbHelper.Insert(active, null);
        }
    }

    public class Message
    {
        public void Add(M.Message message)
        {
            DbHelper.Insert(message, null);
        }
    }

    public class UserTransaction
    {
        public List<M.UserTransaction> GetModelList(string where)
        {
            return DbHelper.GetModelList<M.UserTransaction>(where);
        }

        public void Add(M.UserTransaction transaction)
        {
            DbHelper.Insert(transaction, null);
        }

        public void Delete(string transactionId)
        {
            // Deletes by the string TransactionID that the caller set when adding the row.
            DbHelper.Execute("DELETE FROM UserTransaction WHERE TransactionID=@p0", transactionId);
        }
    }
}
