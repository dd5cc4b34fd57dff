/*
 * Keeps named database settings read from configuration and turns each one into a SqlSugar-style
 * DbClient. CreateInstance creates the DataSource once from IConfiguration and registers each
 * child section of Databases as a Database, with a DbType and a connection string. Databases are
 * looked up by name or by index. Each read of Database.Client or Database.Base builds a new
 * DbContext. Its client gets a command timeout, a trace hook that writes SQL to the debug output,
 * and a hook that rewrites parameters and SQL before each execution.
 */
using Microsoft.Extensions.Configuration;
using Rhea.Common;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;

namespace Tiger.Business
{
    /// <summary>
    /// 数据源对象集合（适用于常用的数据库，不支持自定义连接对象，自定义时请使用Database类）
    /// </summary>
    public class DataSource
    {
        private static DataSource _DataSource;
        private DataSource(IConfiguration config)
        {
            // In IConfiguration.AsEnumerable a section key such as Databases:Main has a null value
            // while its leaves hold values, so the empty-value filter picks the section entries.
            // ToList forces the lazy Select, which makes the Add calls run.
            _ = config.AsEnumerable().Where(q => q.Key.StartsWith("Databases:") && q.Value.IsNullOrEmpty())
                .Select(q =>
                {
                    // A failing entry is logged as fatal and skipped, and the other databases are
                    // still added.
                    try
                    {
                        // For Databases:Main the name is Main, and the type and connection string
                        // come from Databases:Main:DbType and Databases:Main:ConnectionString. A
                        // missing or unknown DbType makes Enum.Parse throw.
                        Add(new Database() { Name = q.Key.Replace("Databases:", ""), Type = Enum.Parse<DbType>(config[q.Key + ":DbType"]), ConnectionString = config[q.Key + ":ConnectionString"] });
                        return 1;
                    }
                    catch (Exception ex) { Logger.Console.Fatal(ex, "Add Database[" + q.Key.Replace("Databases:", "") + "] to DataSource Exception"); return -1; }
                }).ToList();
        }
        /// <summary>
        /// 创建多数据库上下文对象
        /// </summary>
        /// <returns>多数据库上下文对象</returns>
        public static DataSource CreateInstance(IConfiguration _configuration)
        {
            // Later calls return the first instance and never read their configuration argument.
            if (_DataSource == null)
            {
                _DataSource = new DataSource(_configuration);
            }
            return _DataSource;
        }
        /// <summary>
        /// 获取或设置数据库对象
        /// </summary>
        /// <param name="name">名称</param>
        /// <returns></returns>
        public Database this[string name] => Databases.FirstOrDefault(q => q.Name == name);
        /// <summary>
        /// 获取或设置数据库对象
        /// </summary>
        /// <param name="index">索引</param>
        /// <returns></returns>
        public Database this[int index] => Databases.Count <= index || index < 0 ? null : Databases[index];
        /// <summary>
        /// 注册的数据库集合
        /// </summary>
        public List<Database> Databases = new List<Database>();
        /// <summary>
        /// 确定数据源对象是否注册了该数据源
        /// </summary>
        /// <param name="name">数据源对象名称</param>
        /// <returns></returns>
        public bool Exists(string name) => Databases.Any(q => q.Name == name);
        /// <summary>
        /// 添加指定的数据库对象到数据源类中
        /// </summary>
        /// <param name="database">要添加的数据库对象,如果已经存在同名的对象，则先移除旧的同名对象后再添加。</param>
        /// <returns>添加后的数据源对象</returns>
        public DataSource Add(Database database)
        {
            // Removing entries with the same name first keeps names unique, so adding an existing
            // name replaces that database and moves it to the end of the index order.
            Databases.RemoveAll(q => q.Name == database.Name);
            Databases.Add(database);
            return this;
        }
        /// <summary>
        /// 从集合中移除指定名称的数据库对象
        /// </summary>
        /// <param name="name">名称</param>
        /// <returns>移除数据库对象的数据源对象</returns>
        public DataSource Remove(string name)
        {
            // An unknown name changes nothing, and the instance is returned for chaining.
            Databases.RemoveAll(q => q.Name == name);
            return this;
        }
    }
    /// <summary>
    /// 适用于常用的数据库，不支持自定义连接对象
    /// </summary>
    public class Database
    {
        /// <summary>
        /// 数据库名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 数据库类型
        /// </summary>
        public DbType Type { get; set; }
        /// <summary>
        /// 连接字符串
        /// </summary>
        public string ConnectionString { get; set; }
        /// <summary>
        /// 获取DB访问对象
        /// </summary>
        public DbClient Client => CreateContext().Db;
        /// <summary>
        /// 返回业务组件数据访问对象
        /// </summary>
        public DbBase Base => new DbBase(Client);
        /// <summary>
        /// 返回数据库访问上下文对象
        /// </summary>
        /// <returns></returns>
        public DbContext CreateContext()
        {
            DbContext result = null;
            switch (Type)
            {
                // For SQLite each ..\\ in the connection string becomes the application's base
                // directory, so Data Source=..\\data.db points to data.db there.
                case DbType.Sqlite: result = new DbContext(ConnectionString.Replace("..\\", AppDomain.CurrentDomain.BaseDirectory), DbType.Sqlite); break;
                default:
                    result = new DbContext(ConnectionString, Type); break;
            }
            return result;
        }
    }
    /// <summary>
    /// DBContext支持多个控制台应用程序管理数据库共存
    /// </summary>
    public class DbContext
    {
        /// <summary>
        /// 获取或设置数据库访问对象
        /// </summary>
        public DbClient Db;
        public DbContext(string connStr, DbType dbType)
        {
            // Each DbContext owns one new client that InitDataBase configures.
            InitDataBase(connStr, dbType);
        }
        private void InitDataBase(string connStr, DbType dbType)
        {
            //创建连接字符串
            Db = new DbClient(new ConnectionConfig()
            {
                ConnectionString = connStr,
                DbType = dbType,
                IsAutoCloseConnection = true//开启自动释放模式和EF原理一样我就不多解释了
            });
            Db.Ado.CommandTimeOut = 30000;
            // Executed-SQL logging and the error hook below return without doing anything.
            Db.Aop.OnLogExecuted = (sql, pars) =>
            {
                return;
            };
            Db.Aop.OnLogExecuting = (sql, pars) =>
            {
                // The trace text builds up in filename, starting with a header that holds the
                // current time.
                string filename = "------------------------------------------ Sql Trace " + DateTime.Now.ToString("HH:mm:ss") + " ------------------------------------------";
                string sqlTrace = sql.ToUpper();
                // Longer names are replaced first so that @ID does not eat the start of @ID1. If
                // @ID were replaced first, @ID1 would turn into '5'1 instead of its own value.
                foreach (var p in pars.OrderByDescending(q => q.ParameterName.Length))
                {
                    // The SQL is upper-cased and each value is quoted whatever its type, so this
                    // text is only for reading.
                    sqlTrace = sqlTrace.Replace(p.ParameterName.ToUpper(), $"'{p.Value}'", System.StringComparison.CurrentCultureIgnoreCase);
                }
                filename += $"\r\n{sqlTrace.Replace("\r", "").Replace("\n", "")};\r\n";
                filename += $"-- SQL：{sql.Replace("\r", "").Replace("\n", "")}{(pars.Length == 0 ? "" : "\r\n-- Params：" + Db.Utilities.SerializeObject(pars.ToDictionary(it => it.ParameterName, it => it.Value)))}\r\n";
                // Statements that contain LOG_API_ACCESS are left out of the debug output.
                if (!filename.Contains("LOG_API_ACCESS"))
                {
                    System.Diagnostics.Debug.WriteLine(filename);
                }
                return;
            };
            Db.Aop.OnError = (exp) =>
            {
                return;
            };
            Db.Aop.OnExecutingChangeSql = (sql, pars) =>
            {
                if (pars != null)
                {
                    foreach (var p in pars)
                    {
                        // MinDate falls back to 1900-01-01 when MoreSettings is null or yields no
                        // DbMinDate.
                        var MinDate = Db.CurrentConnectionConfig.MoreSettings?.DbMinDate ?? Convert.ToDateTime("1900-01-01");
                        // A parameter that holds its type's minimum is sent as NULL. Equals also
                        // compares the boxed type, so an Int32 parameter that holds long.MinValue
                        // is left unchanged.
                        if (p.DbType == System.Data.DbType.Int16 && p.Value?.Equals((short)-32768) == true)
                            p.Value = null;
                        if (p.DbType == System.Data.DbType.Int32 && p.Value?.Equals(int.MinValue) == true)
                            p.Value = null;
                        if (p.DbType == System.Data.DbType.Int64 && p.Value?.Equals(long.MinValue) == true)
                            p.Value = null;
                        if (p.DbType == System.Data.DbType.Single && p.Value?.Equals(float.MinValue) == true)
                            p.Value = null;
                        if (p.DbType == System.Data.DbType.Decimal && p.Value?.Equals(decimal.MinValue) == true)
                            p.Value = null;
                        if (p.DbType == System.Data.DbType.Double && p.Value?.Equals(double.MinValue) == true)
                            p.Value = null;
                        // Date and time parameters are sent as NULL at DateTime.MinValue or at
                        // MinDate, which is 1900-01-01 by default.
                        if (p.DbType == System.Data.DbType.Date && (p.Value?.Equals(DateTime.MinValue) == true || p.Value?.Equals(MinDate) == true))
                            p.Value = null;
                        if (p.DbType == System.Data.DbType.Time && (p.Value?.Equals(DateTime.MinValue) == true || p.Value?.Equals(MinDate) == true))
                            p.Value = null;
                        if (p.DbType == System.Data.DbType.DateTime && (p.Value?.Equals(DateTime.MinValue) == true || p.Value?.Equals(MinDate) == true))
                            p.Value = null;

                        if (p.DbType == System.Data.DbType.DateTime2 && (p.Value?.Equals(DateTime.MinValue) == true || p.Value?.Equals(MinDate) == true))
                            p.Value = null;

                    }
                }
                // Only the exact sequence "=N'" is rewritten; "= N'" with a space stays as is.
                // This runs for Oracle alone.
                if (dbType == DbType.Oracle && sql.Contains("=N'"))
                {
                    sql = sql.Replace("=N'", "='");
                    System.Diagnostics.Debug.WriteLine("适用Oracle：如果等于的值前面带N则去掉，把存在的字符[=N']替换为[=']");
                }
                // In an UPDATE, an ID assignment followed by a comma is cut out, so SET
                // "ID"=@ID,"NAME"=@NAME becomes SET "NAME"=@NAME. Without a trailing comma, as
                // when ID is the last column set, the text stays. The StartsWith checks are
                // case-sensitive.
                if ((sql.StartsWith("Begin\r\nUPDATE") || sql.StartsWith("UPDATE")) && Regex.Match(sql, @"(""|`)ID(""|`)[ ]?=[ ]?('([^']*)'|:ID|@ID),", RegexOptions.Multiline).Success)
                {
                    sql = Regex.Replace(sql, @"(""|`)ID(""|`)[ ]?=[ ]?('([^']*)'|:ID|@ID),", "", RegexOptions.Multiline);
                    System.Diagnostics.Debug.WriteLine("适用Oracle,Sqlite：ID字段在Update语句的Set中则删掉，不需更新ID字段的值，把存在的字符[`ID`=@ID,]替换为空[]");
                }
                // Returns the possibly rewritten SQL together with the same parameter array, whose
                // values may have been set to NULL above.
                return new KeyValuePair<string, SugarParameter[]>(sql, pars);
            };
        }
    }
}
