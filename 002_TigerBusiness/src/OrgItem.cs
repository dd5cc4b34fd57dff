/*
 * Holds one node of a department tree: code, name, status, order number, remark and creation time,
 * with child nodes nested in children and the parent kept as a string.
 */
using System.Collections.Generic;

namespace Tiger.Business
{
    public class OrgItem
    {

        public List<OrgItem>? children { get; set; }

        public int? status { get; set; }

        public string? PARENT { get; set; }

        public string? deptCode { get; set; }

        public string? deptName { get; set; }

        public string? createTime { get; set; }

        public int? orderNo { get; set; }

        public string? remark { get; set; }

        public string? id { get; set; }

        public string? DefaultApi { get; set; }
    }
}
