/*
 * Keeps an in-memory copy of system parameter groups and their parameters, reloading both from the
 * database when the newest stored parameter UPDATE_TIME is later than the one last loaded. Reads
 * through Groups, Params or the indexer call Update first, so each read costs one max-time query.
 * Start hands AutoUpdate to a WhileThread for periodic refreshes.
 */
using Rhea.Common;
using Tiger.IBusiness;
using Tiger.Model;

namespace Tiger.Business.DbCache;

public class SysParamCache : ISysParamCache, ITigerCache
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Tag { get; set; } = "SysParamCache";
    public string Name { get; set; } = "SysParamCache";
    public bool IsRunning { get; set; }
    private WhileThread? AutoUpdateThread;
    /// <summary>
    /// MinValue lets the first Update reload whenever the table holds any later timestamp.
    /// </summary>
    private DateTime LastUpdateTime = DateTime.MinValue;
    private List<SYS_PARAMGROUP> _groups = new();
    private List<SYS_PARAM> _params = new();

    public List<SYS_PARAMGROUP> Groups
    {
        get { Update(); return _groups; }
        set => _groups = value;
    }

    public List<SYS_PARAM> Params
    {
        get { Update(); return _params; }
        set => _params = value;
    }

    public SYS_PARAM? this[string code, string? group = null]
    {
        get
        {
            Update();
            // A null or empty group matches every group, so the first parameter with that code in
            // load order is returned.
            return _params.FirstOrDefault((q) => q.PARAM_CODE == code && (group.IsNullOrEmpty() || q.PRMG_CODE == group));
        }
    }
    public void Start()
    {
        try
        {
            AutoUpdateThread = new WhileThread(AutoUpdate);
            AutoUpdateThread.Start();
            Logger.Default.Info("Start SysParam Cache Auto Update Thread");
        }
        catch (Exception ex)
        {
            Logger.Default.Fatal(ex, "Start SysParam Cache Auto Update Thread Exception");
        }
    }

    public void Stop()
    {
        try
        {
            AutoUpdateThread?.Stop();
            Logger.Console.Info("Stop SysParam Cache Auto Update Thread");
        }
        catch (Exception ex)
        {
            Logger.Console.Fatal(ex, "Stop SysParam Cache Auto Update Thread Exception");
        }
    }

    public void Update()
    {
        var lastUpdateTime = Biz.Db.Queryable<SYS_PARAM>().Max((q) => q.UPDATE_TIME);
        if (LastUpdateTime < lastUpdateTime)
        {
            _groups = Biz.Db.Queryable<SYS_PARAMGROUP>()
                .IncludesAllFirstLayer()
                .ToList();
            // This local shadows the field; the Params setter below replaces the field with it.
            List<SYS_PARAM> _params = new();
            foreach (var item in _groups)
            {
                _params.AddRange(item.Params);
            }
            Params = _params;
            LastUpdateTime = _params.Max((q) => q.UPDATE_TIME);
            // Reading Params and Groups here calls Update again, which queries the max time but
            // skips reloading because the timestamps now match.
            Logger.Console.Info($"Get SysParam successful, total {Params.Count} params in {Groups.Count} groups, last update time is {LastUpdateTime:yyyy-MM-dd HH:mm:ss}");
        }
    }

    private void AutoUpdate()
    {
        try
        {
            Update();
        }
        catch (Exception ex)
        {
            Logger.Console.Fatal(ex, "SysParam Cache Auto Update Exception");
            // Resetting forces a full reload on the next cycle.
            LastUpdateTime = DateTime.MinValue;
        }
        // The sleep sits outside the try, so the loop waits even after a failure.
        Thread.Sleep(1800000);// 30分钟
    }
}
