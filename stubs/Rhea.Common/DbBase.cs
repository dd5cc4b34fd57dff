// Stand-in for the maker's framework (Rhea.Common): the base of the business layer's data-access class.
namespace Rhea.Common;

public class DbBase {
	public DbBase(DbClient db) { Db = db; }
	public DbClient Db { get; }
}
