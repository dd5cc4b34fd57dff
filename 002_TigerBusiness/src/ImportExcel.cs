/*
 * Imports entities sent as JSON and checks them before import. Import deserializes the list and
 * writes it with SqlSugar's Storageable, which splits rows into inserts and updates, in pages of
 * 100 when there are more than 100 rows. ValidateTableImport marks each row through its
 * VALIDATION_TYPE and VALIDATION_RESULT properties. Rows with an empty required column become data
 * errors, rows found in the database by the key columns become updates, and the rest stay new.
 * Both methods report failures in the returned ApiAction instead of throwing.
 */
using MimeKit;
using Newtonsoft.Json;
using Rhea.Common;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Tiger.IBusiness;
using Tiger.Model;

namespace Tiger.Business
{
    /// <summary>
    /// 导入Excel 的服务(服务)
    /// </summary>
    public class ImportExcel : ICommonImportExcel, IImportExcel
    { 
        /// <summary>
        /// 同步模型数据
        /// </summary>
        /// <typeparam name="T">新的实体类型</typeparam>
        public async Task<ApiAction> Import<T>(T newEntity, ImportInput input) where T : class, new()
        {
            var result = new ApiAction();

            try
            { 
                var entitys = JsonConvert.DeserializeObject<List<T>>(input.EntityJson);

                var db = Biz.Db;
                if (entitys.Any())
                {
                    // Example: 250 rows go as pages of 100, 100 and 50, each page split into
                    // inserts and updates and executed before the next.
                    if (entitys.Count > 100)
                    {
                        db.Utilities.PageEach(entitys, 100, pageList => {
                            var storageable = db.Storageable(pageList).ToStorage();
                            storageable.AsInsertable.ExecuteCommand();
                            storageable.AsUpdateable.ExecuteCommand();
                        });
                    }
                    else
                    {
                        var storageable = db.Storageable(entitys).ToStorage();
                        storageable.AsInsertable.ExecuteCommand();
                        storageable.AsUpdateable.ExecuteCommand();
                    }
                }
            }
            catch (Exception ex)
            {
                result.CatchException(ex,"验证导入异常");
            }
            return result;
        }


        /// <summary>
        /// 验证同步模型数据
        /// </summary>
        /// <typeparam name="T">新的实体类型</typeparam>
        public async Task<ApiAction<List<T>>> ValidateTableImport<T>(T newEntity, ImportValidateInput input) 
        {
            var result = new ApiAction<List<T>>();
            try
            { 
                var entitys = JsonConvert.DeserializeObject<List<T>>(input.EntityJson);
                var checkColumn = JsonConvert.DeserializeObject<List<string>>(input.CheckJson);

                var whereColumns= JsonConvert.DeserializeObject<List<string>>(input.where);
                var entityType = typeof(T);

                // 获取指定类型的属性
                PropertyInfo typeInfo = entityType.GetProperty("VALIDATION_TYPE");
                // T must have both properties; if either is missing, the first SetValue below
                // throws and the catch puts the error in the result.
                PropertyInfo retInfo = entityType.GetProperty("VALIDATION_RESULT");

                foreach (var entity in entitys)
                {
                    var where= $" 1=1 ";
                    var parameters = new List<SugarParameter>();
                    // Every row starts as new with an empty result before any check runs.
                    typeInfo.SetValue(entity, "新增", null);
                    retInfo.SetValue(entity, "", null);
                    foreach (string c in checkColumn)
                    {  
                        // 获取指定的属性
                        PropertyInfo colInfo = entityType.GetProperty(c);
                        if (!colInfo.IsNullOrEmpty())
                        { 
                            // Any listed column that is null or empty marks the row as a data
                            // error; several empty columns leave the same message.
                            if (colInfo.GetValue(entity).IsNullOrEmpty())
                            {
                                typeInfo.SetValue(entity, "数据异常", null);
                                retInfo.SetValue(entity,$"值为空或不存在", null);
                            }
                        }
                    }

                    foreach (string c in whereColumns)
                    {
                        PropertyInfo wInfo = entityType.GetProperty(c);
                        // Example: key columns ["CODE","ORG"] build " 1=1 AND CODE = @w0 AND ORG =
                        // @w1 ", each bound to the property value as a string, with null bound as
                        // an empty string. With no key columns the condition stays " 1=1 ", so any
                        // row in the table counts as a match.
                        var parName = $"@w{parameters.Count}";
                        where += $"AND {c} = {parName} ";
                        parameters.Add(new SugarParameter(parName, wInfo.GetValue(entity)?.ToString() ?? ""));
                    }
                    // One existence query runs for each entity.
                    var isExist=await Biz.Db.Queryable<T>().Where(where, parameters.ToArray()).AnyAsync();
                    // 数据异常的行即使已存在也保留异常标记
                    if (isExist && (string)typeInfo.GetValue(entity) != "数据异常")
                    {

                        typeInfo.SetValue(entity, "修改", null);
                        retInfo.SetValue(entity, "数据已经存在，使用更新", null);
                    }
                    
                }
                result.Data = entitys;
            }
            catch (Exception ex)
            {
                result.CatchException(ex, "验证导入异常");
            }
            return result;
        }
    }
}
