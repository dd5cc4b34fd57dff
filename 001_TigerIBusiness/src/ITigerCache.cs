namespace Tiger.IBusiness
{
    /// <summary>
    /// 缓存接口定义
    /// </summary>
    public interface ITigerCache
    {
        /// <summary>
        /// A background cache identified by Id and Tag, driven through Start, Stop and Update.
        /// </summary>
        string Id { get; set; }

        string Tag { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        string Name { get; set; }


        /// <summary>
        /// IsRunning is settable, so the implementation decides when it reflects Start and Stop.
        /// </summary>
        bool IsRunning { get; set; }

        /// <summary>
        /// 启动
        /// </summary>
        void Start();

        /// <summary>
        /// 关闭
        /// </summary>
        void Stop();

        /// <summary>
        /// 更新
        /// </summary>
        void Update();
    }
}
