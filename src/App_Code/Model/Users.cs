/*
 * Classes named after the member-side tables and their columns, for DbHelper to read and insert.
 * The enums supply the names written to text columns, and ActiveType supplies the number written
 * to ActiveTypeId.
 */
using System;

namespace QuasaLia.WAModel.Users
{
    /// <summary>
    /// Set explicitly to 1, which is the ActiveTypeId the tests read back after a backing.
    /// </summary>
    public enum ActiveType { BACK = 1 }

    public enum MessageCategory { SYSTEM }

    public enum MessageStatus { NORMAL }

    public enum UserTransactionCategory { EXPENSE }

    public enum UserTransactionStatus { NORMAL, NOTSEND }

    public enum UserTransactionType { BACK, RETURN }

    public class User
    {
        public int UserID { get; set; }
        public string NickName { get; set; }
        public string Email { get; set; }
        public decimal Balance { get; set; }
        /// <summary>
        /// The tests read this as 1 after a member's first backing.
        /// </summary>
        public bool QuasaLia { get; set; }
    }

    public class Active
    {
        public int ActiveTypeId { get; set; }
        public int UserId { get; set; }
        public int ProjectId { get; set; }
        public DateTime OccurDate { get; set; }
    }

    public class Message
    {
        /// <summary>
        /// From and To hold member ids, sender then receiver. DbHelper quotes column names, so
        /// these keyword names still work in SQL.
        /// </summary>
        public int From { get; set; }
        public int To { get; set; }
        public int ProjectId { get; set; }
        public int? ProposalId { get; set; }
        public string Content { get; set; }
        public string MsgCategory { get; set; }
        public string Status { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedTime { get; set; }
    }

    public class UserTransaction
    {
        public string TransactionID { get; set; }
        public int UserID { get; set; }
        public int? ProjectID { get; set; }
        public string ProjectName { get; set; }
        public decimal? Amount { get; set; }
        public string TransactionCategory { get; set; }
        public string TransactionStatus { get; set; }
        public string TransactionType { get; set; }
        public string Remark { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreateTime { get; set; }
    }
}
