/*
 * Declares spreadsheet import contracts: an empty marker interface, and a service that imports for
 * a class entity type or validates table input into a list of T, unconstrained.
 */
using Rhea.Common;
using System.Collections.Generic;
using System.Threading.Tasks;
using Tiger.Model;

namespace Tiger.IBusiness
{
    /// <summary>
    /// Marks the shared spreadsheet import service.
    /// </summary>
    public interface ICommonImportExcel
    {
    }

    public interface IImportExcel
    {

       Task<ApiAction> Import<T>(T newEntity, ImportInput input) where T :class,new();

        Task<ApiAction<List<T>>> ValidateTableImport<T>(T newEntity, ImportValidateInput input);
    }
}
