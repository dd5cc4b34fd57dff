using SqlSugar;

namespace Tiger.Model;

/// <summary>Base of every table entity: a GUID key (set on creation, so rows inserted without one
/// still get a key) and the audit columns DbClient stamps.</summary>
public abstract class DbEntity {
	[SugarColumn(IsPrimaryKey = true)]
	public string ID { get; set; } = Guid.NewGuid().ToString("N");
	public string CREATE_USER { get; set; }
	public DateTime CREATE_TIME { get; set; } = DateTime.Now;
	public string UPDATE_USER { get; set; }
	public DateTime UPDATE_TIME { get; set; } = DateTime.Now;
	/// <summary>How IImportExcel.ValidateTableImport marks a row to import, and why.</summary>
	[SugarColumn(IsIgnore = true)]
	public string VALIDATION_TYPE { get; set; }
	[SugarColumn(IsIgnore = true)]
	public string VALIDATION_RESULT { get; set; }
}
