using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Rhea.Common;
using Tiger.Model;

namespace Tiger.IBusiness
{
    /// <summary>
    /// Generic data access; every method takes isAsync to choose async or sync execution and
    /// returns an ApiAction instead of throwing.
    /// </summary>
    public interface IDbBase
    {
        #region Add
        /// <summary>
        /// The entity type needs a parameterless constructor and must be a reference type.
        /// </summary>
        Task<ApiAction<T>> AddAsync<T>(T entity, bool isAsync = true) where T : class, new();

        /// <summary>
        /// Inserts the whole list in one call.
        /// </summary>
        Task<ApiAction<T>> AddListAsync<T>(List<T> list, bool isAsync = true) where T : class, new();
        #endregion

        #region Save
        /// <summary>
        /// 如果存在记录并且有时间戳的情况，使用乐观锁实现更新；
        /// 否则执行创建操作
        /// </summary>
        Task<ApiAction<T>> SaveAsync<T>(T entity, bool isAsync = true) where T : class, new();

        /// <summary>
        /// 如果存在记录并且有时间戳的情况，使用乐观锁实现更新；
        /// 否则执行创建操作
        /// </summary>
        Task<ApiAction<T>> SaveListAsync<T>(List<T> list, bool isAsync = true) where T : class, new();

        /// <summary>
        /// 如果存在记录并且有时间戳的情况，使用乐观锁实现更新；
        /// 否则执行创建操作
        /// </summary>
        Task<ApiAction<T>> StorageableAsync<T>(T entity, bool isAsync = true) where T : class, new();

        /// <summary>
        /// 如果存在记录并且有时间戳的情况，使用乐观锁实现更新；
        /// 否则执行创建操作
        /// </summary>
        Task<ApiAction<T>> StorageableListAsync<T>(List<T> list, bool isAsync = true) where T : class, new();
        #endregion

        #region Update
        /// <summary>
        /// Updates a single entity, matched by its primary key.
        /// </summary>
        Task<ApiAction> UpdateAsync<T>(T entity, bool isAsync = true) where T : class, new();

        /// <summary>
        /// Updates a list of entities, each matched by its own primary key.
        /// </summary>
        Task<ApiAction> UpdateAsync<T>(List<T> list, bool isAsync = true) where T : class, new();

        /// <summary>
        /// 批量修改方法（若没有设置where则无法修改）
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="updater"></param>
        /// <returns></returns>
        Task<ApiAction> UpdateAsync<T>(UpdateAble<T> updater, bool isAsync = true) where T : class, new();
        #endregion

        #region Delete
        /// <summary>
        /// 根据id进行修改时间戳实现逻辑删除
        /// 前提条件：表中有时间戳
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="newEntity">若只传递newEntity，此时主键必须有值，会根据主键删除</param>
        /// <param name="primaryKeys">传递多个主键，且没有赋值，则此时会根据这多个属性进行删除</param>
        /// <returns></returns>
        Task<ApiAction> DeleteAsync<T>(T newEntity, string[] primaryKeys, bool isAsync = true) where T : class, new();

        /// <summary>
        /// 根据id进行修改时间戳实现删除
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity">此时须对主键赋值，会根据主键删除</param>
        /// <returns></returns>
        Task<ApiAction> DeleteAsync<T>(T entity, bool isAsync = true) where T : class, new();


        /// <summary>
        /// 根据id进行修改时间戳实现逻辑删除
        /// 前提条件：表中有sys_timestamp
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list">此时主键必须有值，会根据主键删除</param>
        /// <returns></returns>
        Task<ApiAction> DeleteAsync<T>(List<T> list, bool isAsync = true) where T : class, new();

        /// <summary>
        /// 如果newEntity中的主键均没有值，则需要传递where
        /// 根据id进行修改时间戳实现逻辑删除
        /// 前提条件：表中有sys_timestamp
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="where">传递多个主键，且没有赋值，则此时会根据这多个属性进行删除,此时会使用这个where</param>
        /// <returns>若只传递newEntity，则此时主键必须有值，会根据主键删除</returns>
        Task<ApiAction> DeleteAsync<T>(T newEntity, string where, bool isAsync = true) where T : class, new();
        #endregion

        #region Query

        /// <summary>
        /// 根据newEntity.id逻辑查询，返回list
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="newEntity">若只传递newEntity，此时会根据主键查询，主键要有值</param>
        /// <param name="isAsync"></param>
        /// <param name="needInclude"></param>
        /// <returns>返回List类型数据</returns>
        Task<ApiAction<List<T>>> QueryAsync<T>(T newEntity, bool isAsync = true, bool needInclude = false);

        /// <summary>
        /// 根据where查询，返回list
        /// where为空则会根据newEntity.id查询数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="newEntity">若只传递newEntity，则此时主键需要有值，会根据主键查询</param>
        /// <param name="where"></param>
        /// <param name="isAsync"></param>
        /// <param name="needInclude"></param>
        /// <returns>返回List类型数据</returns>
        Task<ApiAction<List<T>>> QueryAsync<T>(T newEntity, string where, bool isAsync = true, bool needInclude = false) where T : class, new();

        /// <summary>
        /// 根据where查询，返回list
        /// where为空则会根据entity中的主键查询数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="page">page</param>
        /// <param name="isAsync"></param>
        /// <param name="needInclude"></param>
        /// <returns>返回List类型数据</returns>
        Task<ApiAction<PageAble<T>>> QueryAsync<T>(PageAble<T> page, bool isAsync = true, bool needInclude = false);

        /// <summary>
        /// 根据where查询，返回list
        /// where为空则会根据entity中的主键查询数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="page">page</param>
        /// <param name="isAsync"></param>
        /// <param name="needInclude"></param>
        /// <returns>返回List类型数据</returns>
        Task<ApiAction<PageAble<T>>> QueryPageAsync<T>(PageAble<T> page, bool isAsync = true, bool needInclude = false);

        /// <summary>
        /// 根据where查询，返回list
        /// where为空则会根据entity中的主键查询数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="query">query</param>
        /// <param name="isAsync"></param>
        /// <param name="needInclude"></param>
        /// <returns>返回List类型数据</returns>
        Task<ApiAction<QueryAble<T>>> QueryAsync<T>(QueryAble<T> query, bool isAsync = true, bool needInclude = false);

        /// <summary>
        /// Runs the given raw SQL and maps the rows to T; newEntity supplies only the type.
        /// </summary>
        Task<ApiAction<List<T>>> QuerySqlAsync<T>(T newEntity, string sqlcmd, bool isAsync = true, bool needInclude = false) where T : class, new();

        /// <summary>
        /// Paged version of the raw SQL query; the page object carries the SQL and the paging
        /// state.
        /// </summary>
        Task<ApiAction<PageAble<T>>> QuerySqlAsync<T>(PageAble<T> page, bool isAsync = true, bool needInclude = false) where T : class, new();

        #region ByAuth
        /// <summary>
        /// 根据where查询，返回list
        /// where为空则会根据entity中的主键查询数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="newEntity">若只传递newEntity，则此时主键需要有值，会根据主键查询</param>
        /// <param name="options"></param>
        /// <returns></returns>
        Task<ApiAction<List<T>>> QueryByAuthAsync<T>(T newEntity, AuthOption options, bool isAsync = true, bool needInclude = false) where T : iTableHasAuth, new();


        /// <summary>
        /// 根据where查询，返回list
        /// where为空则会根据entity中的主键查询数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="newEntity">若只传递newEntity，则此时主键需要有值，会根据主键查询</param>
        /// <param name="where"></param>
        /// <returns></returns>
        Task<ApiAction<List<T>>> QueryByAuthAsync<T>(T newEntity, string where, AuthOption options, bool isAsync = true, bool needInclude = false) where T : iTableHasAuth, new();

        /// <summary>
        /// 根据where查询，返回list
        /// where为空则会根据entity中的主键查询数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="page"></param>
        ///  <param name="options"></param>
        /// <returns></returns>
        Task<ApiAction<PageAble<T>>> QueryByAuthAsync<T>(PageAble<T> page, AuthOption options, bool isAsync = true, bool needInclude = false) where T : iTableHasAuth, new();


        /// <summary>
        /// Paged form of the authorized query; the auth filter in options is applied on top of the
        /// page conditions.
        /// </summary>
        Task<ApiAction<PageAble<T>>> QueryByAuthPageAsync<T>(PageAble<T> page, AuthOption options, bool isAsync = true, bool needInclude = false) where T : iTableHasAuth, new();

        /// <summary>
        /// 根据where查询，返回list
        /// where为空则会根据entity中的主键查询数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="query"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        Task<ApiAction<QueryAble<T>>> QueryByAuthAsync<T>(QueryAble<T> query, AuthOption options, bool isAsync = true, bool needInclude = false) where T : iTableHasAuth, new();
        #endregion

        #endregion

        #region Other

        /// <summary>
        /// 如果where中有主键名，则主键名必须加前缀T.
        /// 如：where="T.MENU_ID=@0 and T.ENTRY_ID=@1",pars="xxx","0001"
        /// 条件运用符号请加@@,如：where="T.MENU_ID LIKE '%'+@@0+'%'",pars="xxx"
        /// </summary>
        Task<ApiAction> CountAsync<T>(T newEntity, string where, bool isAsync = true);

        /// <summary>
        /// 如果where中有主键名，则主键名必须加前缀T.
        /// 如：where="T.MENU_ID=@0 and T.ENTRY_ID=@1",pars="xxx","0001"
        /// 条件运用符号请加@@,如：where="T.MENU_ID LIKE '%'+@@0+'%'",pars="xxx"
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="where"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        Task<ApiAction> CountByAuthAsync<T>(T newEntity, string where, AuthOption options, bool isAsync = true) where T : iTableHasAuth, new();

        /// <summary>
        /// 根据where查询是否存在某条记录，
        /// 没有传where，则默认根据newEntity中的主键查询
        /// 如果where中有主键名，则主键名必须加前缀T.
        /// 如：where="T.MENU_ID=@0 and T.ENTRY_ID=@1",pars="xxx","0001"
        /// 条件运用符号请加@@,如：where="T.MENU_ID LIKE '%'+@@0+'%'",pars="xxx"
        /// </summary>
        Task<ApiAction> IsExistAsync<T>(T newEntity, string where, bool isAsync = true);

        /// <summary>
        /// 根据where查询是否存在某条记录，
        /// 没有传where，则默认根据newEntity中的主键查询
        /// 如果where中有主键名，则主键名必须加前缀T.
        /// 如：where="T.MENU_ID=@0 and T.ENTRY_ID=@1",pars="xxx","0001"
        /// 条件运用符号请加@@,如：where="T.MENU_ID LIKE '%'+@@0+'%'",pars="xxx"
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="where"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        Task<ApiAction> IsExistByAuthAsync<T>(T newEntity, string where, AuthOption options, bool isAsync = true) where T : iTableHasAuth, new();
        #endregion

        #region ExcuteSql
        /// <summary>
        /// 执行带参数的sql语句
        /// </summary>
        /// <param name="sqlcmd"></param>
        /// <param name="parameters"></param>
        /// <param name="isAsync"></param>
        /// <returns></returns>
        Task<ApiAction> ExecuteSqlCommandAsync(string sqlcmd, List<SqlSugar.SugarParameter> parameters, bool isAsync = true);

        /// <summary>
        /// 执行带参数的sql语句
        /// </summary>
        /// <param name="sqlcmd"></param>
        /// <param name="parameters"></param>
        /// <param name="isAsync"></param>
        /// <returns></returns>
        Task<ApiAction> ExecuteSqlCommandAsync(string sqlcmd, bool isAsync = true, params SqlSugar.SugarParameter[] parameters);

        /// <summary>
        /// 执行带参数的sql语句
        /// </summary>
        /// <param name="sqlcmd"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        Task<ApiAction> ExecuteSqlCommandAsync(string sqlcmd, params SqlSugar.SugarParameter[] parameters);
        #endregion

        #region AfterDone

        /// <summary>
        /// Runs the add step for the query after the delete step.
        /// </summary>
        Task<ApiAction> AddAfterDeleteAsync<T>(QueryAble<T> query) where T : class, new();

        #endregion
    }
}
