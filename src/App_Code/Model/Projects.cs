/*
 * Plain classes whose class and property names are the table and column names DbHelper uses.
 * Nullable properties take NULL columns, and status fields hold enum names as text.
 */
using System;

namespace QuasaLia.WAModel.Projects
{
    /// <summary>
    /// Stored by name in the Status column; the tests read back NORMAL and CANCEL.
    /// </summary>
    public enum BackStatus { NORMAL, CANCEL }

    public enum ProjectStatus { CANCEL, FAILURE, SUCCESS }

    public class Project
    {
        public int ProjectID { get; set; }
        public int UserID { get; set; }
        public string ProjectName { get; set; }
        public string Status { get; set; }
        public DateTime? DueDate { get; set; }
        public string CreationCode { get; set; }
        public int CategoryID { get; set; }
        public string BackEmail { get; set; }
        public string CancelEmail { get; set; }
    }

    public class ProjectReward
    {
        public int RewardID { get; set; }
        public int ProjectID { get; set; }
        public decimal? Amount { get; set; }
        public string Description { get; set; }
        public int? Quantity { get; set; }
    }

    public class ProjectBack : ICloneable
    {
        public int BackID { get; set; }
        public int? ProjectID { get; set; }
        public int? UserID { get; set; }
        public int? RewardID { get; set; }
        public decimal? Amount { get; set; }
        public string Status { get; set; }
        public DateTime? BackTime { get; set; }

        /// <summary>
        /// Every property is a value type or a string, so this shallow copy shares nothing mutable
        /// with the original.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    public class ProjectNoticeSubscribe
    {
        public int ProjectID { get; set; }
        public int UserID { get; set; }
        public DateTime CreatedTime { get; set; }
    }
}
