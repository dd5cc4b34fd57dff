/*
 * Wraps the SqlSugar calls made on the inherited Db client (insert, save, update, delete, query,
 * count, existence checks and raw SQL) so that each operation returns an ApiAction instead of
 * throwing. Every method builds an ApiAction and runs its SqlSugar command inside try. On success
 * it sets a message, plus Data for reads, counts and raw commands; on an exception it passes the
 * exception and a message to CatchExceptionWithLog. Where isAsync is present, it chooses between
 * awaiting the SqlSugar async call and running the synchronous one, and with false the returned
 * Task is already complete on return. AddAfterDeleteAsync is the only method that groups commands
 * in a transaction.
 */
namespace Tiger.Business;

using Autofac.Core;
using Rhea.Common;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Tiger.IBusiness;
using Tiger.Model;

/// <summary>
/// Keeps no state of its own. Every method goes through the Db client supplied at construction, so
/// all calls on one instance share that client.
/// </summary>
public class DbBase : Rhea.Common.DbBase, IDbBase
{
  /// <summary>
  /// The client is handed to the Rhea.Common base class, and the methods below reach it only
  /// through Db.
  /// </summary>
  public DbBase(Rhea.Common.DbClient db)
      : base(db)
  {

  }
  #region Method
  /// <summary>
  /// Inserts one entity. The affected-row count is discarded, so the result reports only success or
  /// failure and a message, and Data is left as the ApiAction constructor set it.
  /// </summary>
  public async Task<ApiAction<T>> AddAsync<T>(T entity, bool isAsync = true)
      where T : class, new()
  {
    ApiAction<T> action = new ApiAction<T>();
    try
    {
      var dbres = isAsync ? (await Db.Insertable<T>(entity).ExecuteCommandAsync()) : Db.Insertable<T>(entity).ExecuteCommand();
      action.Message = $"Insert {typeof(T).Name} entity into database success";
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Insert {typeof(T).Name} entity into database exception");
    }

    return action;
  }

  /// <summary>
  /// Inserts the whole list with one Insertable call. No empty-list check is made here; the list
  /// goes to SqlSugar as is.
  /// </summary>
  public async Task<ApiAction<T>> AddListAsync<T>(List<T> list, bool isAsync = true)
     where T : class, new()
  {
    ApiAction<T> action = new ApiAction<T>();
    try
    {
      var dbres = isAsync ? (await Db.Insertable<T>(list).ExecuteCommandAsync()) : Db.Insertable<T>(list).ExecuteCommand();
      action.Message = $"Insert {typeof(T).Name} entity list into database success";
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Insert {typeof(T).Name} entity list into database exception.");
    }

    return action;
  }

  /// <summary>
  /// Uses Saveable, which lets SqlSugar choose insert or update from the entity's primary key,
  /// whereas AddAsync always inserts.
  /// </summary>
  public async Task<ApiAction<T>> SaveAsync<T>(T entity, bool isAsync = true)
      where T : class, new()
  {
    ApiAction<T> action = new ApiAction<T>();
    try
    {
      var dbres = isAsync ? (await Db.Saveable<T>(entity).ExecuteCommandAsync()) : Db.Saveable<T>(entity).ExecuteCommand();
      action.Message = $"Save {typeof(T).Name} entity into database success";
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Save {typeof(T).Name} entity into database exception");
    }

    return action;
  }

  /// <summary>
  /// List form of SaveAsync; every entity in the list is handed to a single Saveable command.
  /// </summary>
  public async Task<ApiAction<T>> SaveListAsync<T>(List<T> list, bool isAsync = true)
      where T : class, new()
  {
    ApiAction<T> action = new ApiAction<T>();
    try
    {
      var dbres = isAsync ? (await Db.Saveable<T>(list).ExecuteCommandAsync()) : Db.Saveable<T>(list).ExecuteCommand();
      action.Message = $"Save {typeof(T).Name} entity list into database success";
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Save {typeof(T).Name} entity list into database exception.");
    }

    return action;
  }

  /// <summary>
  /// Uses SqlSugar's Storageable API, which sorts the given entities into insert and update groups
  /// before executing them.
  /// </summary>
  public async Task<ApiAction<T>> StorageableAsync<T>(T entity, bool isAsync = true)
      where T : class, new()
  {
    ApiAction<T> action = new ApiAction<T>();
    try
    {
      var dbres = isAsync ? (await Db.Storageable<T>(entity).ExecuteCommandAsync()) : Db.Storageable<T>(entity).ExecuteCommand();
      action.Message = $"Storageable {typeof(T).Name} entity into database success";
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Storageable {typeof(T).Name} entity into database exception");
    }

    return action;
  }

  /// <summary>
  /// List form of StorageableAsync, using one Storageable command for the whole list.
  /// </summary>
  public async Task<ApiAction<T>> StorageableListAsync<T>(List<T> list, bool isAsync = true)
      where T : class, new()
  {
    ApiAction<T> action = new ApiAction<T>();
    try
    {
      var dbres = isAsync ? (await Db.Storageable<T>(list).ExecuteCommandAsync()) : Db.Storageable<T>(list).ExecuteCommand();
      action.Message = $"Storageable {typeof(T).Name} entity list into database success";
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Storageable {typeof(T).Name} entity list into database exception.");
    }

    return action;
  }

  /// <summary>
  /// Updates the row that matches the entity's primary key and writes all mapped columns. Nothing
  /// is read back, so the non-generic ApiAction is returned.
  /// </summary>
  public async Task<ApiAction> UpdateAsync<T>(T entity, bool isAsync = true)
      where T : class, new()
  {
    ApiAction action = new ApiAction();
    try
    {
      var dbres = isAsync ? (await Db.Updateable<T>(entity).ExecuteCommandAsync()) : Db.Updateable<T>(entity).ExecuteCommand();
      action.Message = $"Update {typeof(T).Name} entity from database success";
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Update {typeof(T).Name} entity from database exception");
    }
    return action;
  }

  /// <summary>
  /// Updates each listed entity by its primary key in one Updateable command, writing all mapped
  /// columns.
  /// </summary>
  public async Task<ApiAction> UpdateAsync<T>(List<T> list, bool isAsync = true)
       where T : class, new()
  {
    ApiAction action = new ApiAction();
    try
    {
      var dbres = isAsync ? (await Db.Updateable<T>(list).ExecuteCommandAsync()) : Db.Updateable<T>(list).ExecuteCommand();
      action.Message = $"Update {typeof(T).Name} entity list from database success";
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Update {typeof(T).Name} entity list from database exception.");
    }
    return action;
  }

  /// <summary>
  /// Partial update: only the columns named in updater.UpdateColumnList are written, for each
  /// entity in updater.Items matched by primary key. For example, three Items with one column name
  /// in the list change just that column on those three rows.
  /// </summary>
  public async Task<ApiAction> UpdateAsync<T>(UpdateAble<T> updater, bool isAsync = true)
       where T : class, new()
  {
    ApiAction action = new ApiAction();
    try
    {
      var dbres = isAsync ? (await Db.Updateable<T>(updater.Items).UpdateColumns(updater.UpdateColumnList).ExecuteCommandAsync()) : Db.Updateable<T>(updater.Items).UpdateColumns(updater.UpdateColumnList).ExecuteCommand();
      action.Message = $"Update some columns of {typeof(T).Name} entity list from database success";
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Update some columns of {typeof(T).Name} entity list from database exception");
    }
    return action;
  }

  /// <summary>
  /// newEntity is never read; passing an instance lets the compiler infer T. The result is created
  /// with ApiAction(false), and IsSuccessed is set to true only after the delete command returns
  /// without throwing.
  /// </summary>
  public async Task<ApiAction> DeleteAsync<T>(T newEntity, string[] primaryKeys, bool isAsync = true)
      where T : class, new()
  {
    ApiAction action = new ApiAction(false);
    try
    {
      // In matches the array against the table's primary key, so two keys delete at most two rows.
      var dbres = isAsync ? (await Db.Deleteable<T>().In(primaryKeys).ExecuteCommandAsync()) : Db.Deleteable<T>().In(primaryKeys).ExecuteCommand();
      action.Message = $"Delete {typeof(T).Name} entity by primary keys from database success";
      action.IsSuccessed = true;
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Delete {typeof(T).Name} entity by primary keys from database exception");
    }
    return action;
  }

  /// <summary>
  /// Where(entity) makes SqlSugar delete by the entity's primary key value. Success handling is the
  /// same as in the key-array overload.
  /// </summary>
  public async Task<ApiAction> DeleteAsync<T>(T entity, bool isAsync = true)
      where T : class, new()
  {
    ApiAction action = new ApiAction(false);
    try
    {
      var dbres = isAsync ? (await Db.Deleteable<T>().Where(entity).ExecuteCommandAsync()) : Db.Deleteable<T>().Where(entity).ExecuteCommand();
      action.Message = $"Delete {typeof(T).Name} entity from database success";
      action.IsSuccessed = true;
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Delete {typeof(T).Name} entity from database exception");
    }
    return action;
  }

  /// <summary>
  /// Deletes the rows whose primary keys match the listed entities, all in one command.
  /// </summary>
  public async Task<ApiAction> DeleteAsync<T>(List<T> list, bool isAsync = true)
      where T : class, new()
  {
    ApiAction action = new ApiAction();
    try
    {
      var dbres = isAsync ? (await Db.Deleteable<T>().Where(list).ExecuteCommandAsync()) : Db.Deleteable<T>().Where(list).ExecuteCommand();
      action.Message = $"Delete {typeof(T).Name} entity list from database success";
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Delete {typeof(T).Name} entity list from database exception");
    }
    return action;
  }

  /// <summary>
  /// where is raw SQL condition text passed to SqlSugar unchanged, so it must be valid for the
  /// target database. newEntity only fixes T.
  /// </summary>
  public async Task<ApiAction> DeleteAsync<T>(T newEntity, string where, bool isAsync = true)
      where T : class, new()
  {
    ApiAction action = new ApiAction();
    try
    {
      var dbres = isAsync ? (await Db.Deleteable<T>().Where(where).ExecuteCommandAsync()) : Db.Deleteable<T>().Where(where).ExecuteCommand();
      action.Message = $"Delete {typeof(T).Name} entity by where from database success";
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Delete {typeof(T).Name} entity by where from database exception");
    }
    return action;
  }

  /// <summary>
  /// Reads every row of T's table without a filter. When needInclude is true, IncludesAllFirstLayer
  /// also loads each entity's first level of navigation properties.
  /// </summary>
  public async Task<ApiAction<List<T>>> QueryAsync<T>(T newEntity, bool isAsync = true, bool needInclude = false)
  {
    ApiAction<List<T>> action = new ApiAction<List<T>>();
    try
    {
      var queryable = Db.Queryable<T>();
      if (needInclude)
      {
        queryable = queryable.IncludesAllFirstLayer();
      }
      action.Data = isAsync ? (await queryable.ToListAsync()) : queryable.ToList();
      action.Message = $"Query {typeof(T).Name} entity list from database success";
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Query {typeof(T).Name} entity list from database exception");
    }

    return action;
  }

  /// <summary>
  /// Same as the overload above, with the raw where text added as a condition before the include.
  /// </summary>
  public async Task<ApiAction<List<T>>> QueryAsync<T>(T newEntity, string where, bool isAsync = true, bool needInclude = false)
       where T : class, new()
  {
    ApiAction<List<T>> action = new ApiAction<List<T>>();
    try
    {
      var queryable = Db.Queryable<T>().Where(where);
      if (needInclude)
      {
        queryable = queryable.IncludesAllFirstLayer();
      }
      action.Data = isAsync ? (await queryable.ToListAsync()) : queryable.ToList();
      action.Message = $"Query {typeof(T).Name} entity list by where from database success";
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Query {typeof(T).Name} entity list by where from database exception");
    }

    return action;
  }

  /// <summary>
  /// Pages over the unfiltered table. Only page.pageIndex and page.pageSize are read; page.sqlcmd
  /// and page.draw are not applied, while QueryPageAsync uses both.
  /// </summary>
  public async Task<ApiAction<PageAble<T>>> QueryAsync<T>(PageAble<T> page, bool isAsync = true, bool needInclude = false)
  {
    ApiAction<PageAble<T>> action = new ApiAction<PageAble<T>>();
    try
    {
      var queryable = Db.Queryable<T>();
      if (needInclude)
      {
        queryable = queryable.IncludesAllFirstLayer();
      }
      // ToPage receives only the index and size, so the PageAble it returns is a new object, and
      // that object becomes Data rather than the page passed in.
      action.Data = isAsync ? (await queryable.ToPageAsync<T>(page.pageIndex, page.pageSize)) : queryable.ToPage<T>(page.pageIndex, page.pageSize);
      action.Message = $"Query {typeof(T).Name} entity page from database success";
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Query {typeof(T).Name} entity page from database exception");
    }

    return action;
  }

  /// <summary>
  /// page.sqlcmd is used as a where condition, not as a full statement, and the filtered rows are
  /// paged.
  /// </summary>
  public async Task<ApiAction<PageAble<T>>> QueryPageAsync<T>(PageAble<T> page, bool isAsync = true, bool needInclude = false)
  {
    ApiAction<PageAble<T>> action = new ApiAction<PageAble<T>>();
    try
    {
      string where = page.sqlcmd;
      var queryable = Db.Queryable<T>().Where(where);
      if (needInclude)
      {
        queryable = queryable.IncludesAllFirstLayer();
      }
      action.Data = isAsync ? (await queryable.ToPageAsync<T>(page.pageIndex, page.pageSize)) : queryable.ToPage<T>(page.pageIndex, page.pageSize);
      // The new page result knows nothing of the request, so draw is copied from it; this way the
      // caller gets back the draw value it sent.
      action.Data.draw = page.draw;
      action.Message = $"Query {typeof(T).Name} entity page from database success";
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Query {typeof(T).Name} entity page from database exception");
    }

    return action;
  }

  /// <summary>
  /// 使用QueryAble进行查询，查询的where需要写在QueryAble对象中
  /// </summary>
  /// <typeparam name="T"></typeparam>
  /// <param name="query"></param>
  /// <param name="needInclude"></param>
  /// <returns></returns>
  public async Task<ApiAction<QueryAble<T>>> QueryAsync<T>(QueryAble<T> query, bool isAsync = true, bool needInclude = false)
  {
    ApiAction<QueryAble<T>> action = new ApiAction<QueryAble<T>>();
    try
    {
      // WhereIF and OrderByIF add the condition and the ordering only when their text is
      // non-empty. A QueryAble with both empty therefore reads every row in no set order.
      var queryable = Db.Queryable<T>().WhereIF(!string.IsNullOrEmpty(query.where), query.where).OrderByIF(!string.IsNullOrEmpty(query.order), query.order);
      if (needInclude) { queryable = queryable.IncludesAllFirstLayer(); }
      // A null page means no paging, and all matching rows go into Items. Otherwise query.page is
      // replaced by the page result and Items takes its data, so pageSize 20 leaves at most 20
      // rows in both places.
      if (query.page == null)
      {
        query.Items = isAsync ? (await queryable.ToListAsync()) : queryable.ToList();
      }
      else
      {
        query.page = isAsync ? (await queryable.ToPageAsync<T>(query.page.pageIndex, query.page.pageSize)) : queryable.ToPage<T>(query.page.pageIndex, query.page.pageSize);
        query.Items = query.page.data;
      }
      // The caller's QueryAble is changed in place and also returned as Data, so both references
      // see the results.
      action.Data = query;
      action.Message = $"Query {typeof(T).Name} entity by QueryAble from database success";
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Query {typeof(T).Name} entity by QueryAble from database exception");
    }

    return action;
  }

  /// <summary>
  /// sqlcmd is full query text handed to SqlQueryable, not a where condition. The rows it yields
  /// are mapped onto T, and newEntity only fixes T.
  /// </summary>
  public async Task<ApiAction<List<T>>> QuerySqlAsync<T>(T newEntity, string sqlcmd, bool isAsync = true, bool needInclude = false)
      where T : class, new()
  {
    ApiAction<List<T>> action = new ApiAction<List<T>>();
    try
    {
      var queryable = Db.SqlQueryable<T>(sqlcmd);
      if (needInclude)
      {
        queryable = queryable.IncludesAllFirstLayer();
      }
      action.Data = isAsync ? (await queryable.ToListAsync()) : queryable.ToList();
      action.Message = $"Query {typeof(T).Name} entity list from database by sql command success";
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Query {typeof(T).Name} entity list from database by sql command exception");
    }

    return action;
  }

  /// <summary>
  /// Pages over the rows produced by page.sqlcmd as a full query. QueryPageAsync instead treats the
  /// same field as a where condition.
  /// </summary>
  public async Task<ApiAction<PageAble<T>>> QuerySqlAsync<T>(PageAble<T> page, bool isAsync = true, bool needInclude = false)
      where T : class, new()
  {
    ApiAction<PageAble<T>> action = new ApiAction<PageAble<T>>();
    try
    {
      var queryable = Db.SqlQueryable<T>(page.sqlcmd);
      if (needInclude)
      {
        queryable = queryable.IncludesAllFirstLayer();
      }
      // As in QueryPageAsync, the new page result gets the request's draw copied onto it.
      action.Data = isAsync ? (await queryable.ToPageAsync<T>(page.pageIndex, page.pageSize)) : queryable.ToPage<T>(page.pageIndex, page.pageSize);
      action.Data.draw = page.draw;
      action.Message = $"Query {typeof(T).Name} entity page from database by sql command success";
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Query {typeof(T).Name} entity page from database by sql command exception");
    }

    return action;
  }

  /// <summary>
  /// Like QueryAsync(T), but the query first goes through ByAuth with options. The iTableHasAuth
  /// constraint is what allows that extension on T.
  /// </summary>
  public async Task<ApiAction<List<T>>> QueryByAuthAsync<T>(T newEntity, AuthOption options, bool isAsync = true, bool needInclude = false)
      where T : iTableHasAuth, new()
  {
    ApiAction<List<T>> action = new ApiAction<List<T>>();
    try
    {
      var queryable = Db.Queryable<T>().ByAuth(options);
      if (needInclude)
      {
        queryable = queryable.IncludesAllFirstLayer();
      }
      action.Data = isAsync ? (await queryable.ToListAsync()) : queryable.ToList();
      action.Message = $"Query {typeof(T).Name} entity list from database success";
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Query {typeof(T).Name} entity list from database exception");
    }

    return action;
  }

  public async Task<ApiAction<List<T>>> QueryByAuthAsync<T>(T newEntity, string where, AuthOption options, bool isAsync = true, bool needInclude = false)
       where T : iTableHasAuth, new()
  {
    ApiAction<List<T>> action = new ApiAction<List<T>>();
    try
    {
      // ByAuth is applied before the raw where, and both become conditions on the same query.
      var queryable = Db.Queryable<T>().ByAuth(options).Where(where);
      if (needInclude)
      {
        queryable = queryable.IncludesAllFirstLayer();
      }
      action.Data = isAsync ? (await queryable.ToListAsync()) : queryable.ToList();
      action.Message = $"Query {typeof(T).Name} entity list by where from database success";
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Query {typeof(T).Name} entity list by where from database exception");
    }

    return action;
  }

  /// <summary>
  /// Pages over the rows left after ByAuth. As in QueryAsync(PageAble), page.sqlcmd and page.draw
  /// are not used.
  /// </summary>
  public async Task<ApiAction<PageAble<T>>> QueryByAuthAsync<T>(PageAble<T> page, AuthOption options, bool isAsync = true, bool needInclude = false)
        where T : iTableHasAuth, new()
  {
    ApiAction<PageAble<T>> action = new ApiAction<PageAble<T>>();
    try
    {
      var queryable = Db.Queryable<T>().ByAuth(options);
      if (needInclude)
      {
        queryable = queryable.IncludesAllFirstLayer();
      }
      action.Data = isAsync ? (await queryable.ToPageAsync<T>(page.pageIndex, page.pageSize)) : queryable.ToPage<T>(page.pageIndex, page.pageSize);
      action.Message = $"Query {typeof(T).Name} entity page from database success";
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Query {typeof(T).Name} entity page from database exception");
    }

    return action;
  }

  public async Task<ApiAction<PageAble<T>>> QueryByAuthPageAsync<T>(PageAble<T> page, AuthOption options, bool isAsync = true, bool needInclude = false)
      where T : iTableHasAuth, new()
  {
    ApiAction<PageAble<T>> action = new ApiAction<PageAble<T>>();
    try
    {
      string where = page.sqlcmd;
      // page.sqlcmd is the where text and is applied after ByAuth; draw is then copied onto the
      // new page result.
      var queryable = Db.Queryable<T>().ByAuth(options).Where(where);
      if (needInclude)
      {
        queryable = queryable.IncludesAllFirstLayer();
      }
      action.Data = isAsync ? (await queryable.ToPageAsync<T>(page.pageIndex, page.pageSize)) : queryable.ToPage<T>(page.pageIndex, page.pageSize);
      action.Data.draw = page.draw;
      action.Message = $"Query {typeof(T).Name} entity page from database success";
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Query {typeof(T).Name} entity page from database exception");
    }

    return action;
  }

  /// <summary>
  /// 使用QueryAble进行查询，查询的where需要写在QueryAble对象中
  /// </summary>
  /// <typeparam name="T"></typeparam>
  /// <param name="query"></param>
  /// <param name="needInclude"></param>
  /// <returns></returns>
  public async Task<ApiAction<QueryAble<T>>> QueryByAuthAsync<T>(QueryAble<T> query, AuthOption options, bool isAsync = true, bool needInclude = false)
      where T : iTableHasAuth, new()
  {
    ApiAction<QueryAble<T>> action = new ApiAction<QueryAble<T>>();
    try
    {
      // ByAuth comes first, then the optional where and order from the QueryAble. Paging and the
      // in-place update of query follow the same rules as QueryAsync(QueryAble).
      var queryable = Db.Queryable<T>().ByAuth(options).WhereIF(!string.IsNullOrEmpty(query.where), query.where).OrderByIF(!string.IsNullOrEmpty(query.order), query.order);
      if (needInclude) { queryable = queryable.IncludesAllFirstLayer(); }
      if (query.page == null)
      {
        query.Items = isAsync ? (await queryable.ToListAsync()) : queryable.ToList();
      }
      else
      {
        query.page = isAsync ? (await queryable.ToPageAsync<T>(query.page.pageIndex, query.page.pageSize)) : queryable.ToPage<T>(query.page.pageIndex, query.page.pageSize);
        query.Items = query.page.data;
      }
      action.Data = query;
      action.Message = $"Query {typeof(T).Name} entity by QueryAble from database success";
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Query {typeof(T).Name} entity by QueryAble from database exception");
    }

    return action;
  }

  /// <summary>
  /// Data receives the number of rows matching the raw where text; newEntity only fixes T.
  /// </summary>
  public async Task<ApiAction> CountAsync<T>(T newEntity, string where, bool isAsync = true)
  {
    ApiAction action = new ApiAction();
    try
    {
      action.Data = isAsync ? (await Db.Queryable<T>().Where(where).CountAsync()) : Db.Queryable<T>().Where(where).Count();
      action.Message = $"Select Count[{typeof(T).Name} entity) success";
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Select Count[{typeof(T).Name} entity) exception");
    }

    return action;
  }

  /// <summary>
  /// Counts rows that pass both the ByAuth filter from options and the raw where text.
  /// </summary>
  public async Task<ApiAction> CountByAuthAsync<T>(T newEntity, string where, AuthOption options, bool isAsync = true)
      where T : iTableHasAuth, new()
  {
    ApiAction action = new ApiAction();
    try
    {
      action.Data = isAsync ? (await Db.Queryable<T>().ByAuth(options).Where(where).CountAsync()) : Db.Queryable<T>().ByAuth(options).Where(where).Count();
      action.Message = $"Select Count[{typeof(T).Name} entity) success";
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Select Count[{typeof(T).Name} entity) exception");
    }

    return action;
  }

  /// <summary>
  /// Data holds a bool that is true when at least one row matches where; Any asks only for
  /// existence, not for a full count.
  /// </summary>
  public async Task<ApiAction> IsExistAsync<T>(T newEntity, string where, bool isAsync = true)
  {
    ApiAction action = new ApiAction();
    try
    {
      action.Data = isAsync ? (await Db.Queryable<T>().Where(where).AnyAsync()) : Db.Queryable<T>().Where(where).Any();
      action.Message = $"Check {typeof(T).Name} entity is exist success";
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Check {typeof(T).Name} entity is exist exception");
    }

    return action;
  }

  /// <summary>
  /// Existence check over the rows that pass ByAuth and then the where text.
  /// </summary>
  public async Task<ApiAction> IsExistByAuthAsync<T>(T newEntity, string where, AuthOption options, bool isAsync = true)
      where T : iTableHasAuth, new()
  {
    ApiAction action = new ApiAction();
    try
    {
      action.Data = isAsync ? (await Db.Queryable<T>().ByAuth(options).Where(where).AnyAsync()) : Db.Queryable<T>().ByAuth(options).Where(where).Any();
      action.Message = $"Check {typeof(T).Name} entity is exist success";
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Check {typeof(T).Name} entity is exist exception");
    }

    return action;
  }

  /// <summary>
  /// 执行SQL语句方法，直接操作数据库
  /// </summary>
  /// <param name="sqlcmd">sql语句</param>
  /// <param name="parameters">参数</param>
  /// <returns></returns>
  public async Task<ApiAction> ExecuteSqlCommandAsync(string sqlcmd, List<SugarParameter> parameters, bool isAsync = true)
  {
    ApiAction action = new ApiAction();
    try
    {
      // Data holds the value Ado.ExecuteCommand returns, the affected row count for insert, update
      // and delete statements.
      action.Data = isAsync ? (await Db.Ado.ExecuteCommandAsync(sqlcmd, parameters)) : Db.Ado.ExecuteCommand(sqlcmd, parameters);
      // On success the log text shows the SQL with each parameter reduced to its name and value.
      // The failure message below serializes the whole SugarParameter objects instead.
      action.Message = $"Execute command success(SQL:{sqlcmd}, Params:{ Db.Utilities.SerializeObject(parameters.Select(q => new { Key = q.ParameterName, Value = q.Value })) })";
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Execute command exception(SQL:{sqlcmd}, Params:{ Db.Utilities.SerializeObject(parameters) })");
    }
    return action;
  }

  /// <summary>
  /// A call whose second argument is a bool binds to this overload. A call whose second argument is
  /// a SugarParameter binds to the overload without isAsync.
  /// </summary>
  public async Task<ApiAction> ExecuteSqlCommandAsync(string sqlcmd, bool isAsync = true, params SugarParameter[] parameters)
  {
    ApiAction action = new ApiAction();
    try
    {
      action.Data = isAsync ? (await Db.Ado.ExecuteCommandAsync(sqlcmd, parameters)) : Db.Ado.ExecuteCommand(sqlcmd, parameters);
      // For the log text the parameters are turned into a name-to-value dictionary, and
      // ToDictionary requires unique parameter names.
      action.Message = $"Execute command success(SQL:{sqlcmd}, Params:{ Db.Utilities.SerializeObject(parameters.ToDictionary(it => it.ParameterName, it => it.Value)) })";
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Execute command exception(SQL:{sqlcmd}, Params:{ Db.Utilities.SerializeObject(parameters.ToDictionary(it => it.ParameterName, it => it.Value)) })");
    }
    return action;
  }

  /// <summary>
  /// 执行SQL语句方法，直接操作数据库
  /// </summary>
  /// <param name="sqlcmd">sql语句</param>
  /// <param name="parameters">参数</param>
  /// <returns></returns>
  public async Task<ApiAction> ExecuteSqlCommandAsync(string sqlcmd, params SugarParameter[] parameters)
  {
    ApiAction action = new ApiAction();
    try
    {
      // With no isAsync flag, this overload always awaits the asynchronous command.
      action.Data = await Db.Ado.ExecuteCommandAsync(sqlcmd, parameters);
      action.Message = $"Execute command success(SQL:{sqlcmd}, Params:{ Db.Utilities.SerializeObject(parameters.ToDictionary(it => it.ParameterName, it => it.Value)) })";
    }
    catch (Exception ex)
    {
      action.CatchExceptionWithLog(ex, $"Execute command exception(SQL:{sqlcmd}, Params:{ Db.Utilities.SerializeObject(parameters.ToDictionary(it => it.ParameterName, it => it.Value)) })");
    }
    return action;
  }

  /// <summary>
  /// Replaces a set of rows: it deletes the rows matching query.where and then inserts query.Items,
  /// both inside one UseTran transaction, so a failed insert rolls the delete back. query.Items
  /// must be non-null, and an empty list leaves only the delete.
  /// </summary>
  public async Task<ApiAction> AddAfterDeleteAsync<T>(QueryAble<T> query)
    where T : class, new()
  {
    ApiAction action = new ApiAction();
    try
    {
      var db = Db;
      // UseTran runs the lambda and commits. If the lambda throws, it rolls back and reports the
      // exception in the returned result rather than throwing it.
      var dbTran = db.UseTran(() =>
      {
        // When where is empty, Deleteable runs with no condition and removes every row of T's
        // table.
        var dbres = string.IsNullOrEmpty(query.where) ? db.Deleteable<T>().ExecuteCommand() : db.Deleteable<T>().Where(query.where).ExecuteCommand();
        if (query.Items.Count > 0) { db.Insertable<T>(query.Items).ExecuteCommand(); }
      });
      // The message is written first; if the transaction reported failure, the next step logs
      // dbTran.ErrorException through GetResponse().
      action.Message = $"Delete {typeof(T).Name} entity by where and add list in database success";
      if (!dbTran.IsSuccess)
      {
        action.GetResponse().CatchExceptionWithLog(dbTran.ErrorException, "作业保存到数据库异常");
      }
    }
    catch (Exception ex)
    {
      // UseTran reports errors from inside the transaction through dbTran. This catch handles
      // exceptions raised outside that body.
      action.CatchExceptionWithLog(ex, $"Delete {typeof(T).Name} entity by where and add list in database exception");
    }
    return action;
  }
  #endregion
}
