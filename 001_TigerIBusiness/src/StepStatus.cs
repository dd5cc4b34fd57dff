using System.ComponentModel;

namespace Tiger.IBusiness
{
    /// <summary>
    /// 步骤的状态
    /// </summary>
    public enum StepStatus
    {
        /// <summary>
        /// 禁用
        /// </summary>
        [Description("禁用")] InActive = 0,

        /// <summary>
        /// 正常
        /// </summary>
        [Description("正常")] Normal = 1,

        /// <summary>
        /// 成功
        /// </summary>
        [Description("成功")] Success = 2,

        /// <summary>
        /// The numeric values 0 to 5 are explicit, so stored or serialised statuses stay stable if
        /// members are reordered.
        /// </summary>
        [Description("错误")] Error = 3,

        /// <summary>
        /// 警告
        /// </summary>
        [Description("警告")] Warning = 4,

        /// <summary>
        /// 完成
        /// </summary>
        [Description("完成")] Finished = 5
    }
}
