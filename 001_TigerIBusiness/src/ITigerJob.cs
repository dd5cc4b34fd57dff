namespace Tiger.IBusiness
{
    /// <summary>
    /// 定时任务接口定义
    /// </summary>
    public interface ITigerJob : Sundial.IJob
    {
        /// <summary>
        /// Sundial executes the job through IJob; Id, Tag and Name only identify it.
        /// </summary>
        string Id { get; set; }

        string Tag { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        string Name { get; set; }
    }
}
