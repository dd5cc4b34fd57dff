// Stand-in for SqlSugar's mapping attributes (the ORM is not served by any registry).
namespace SqlSugar;

/// <summary>Maps an entity class to a table; without it the class name is the table.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class SugarTable : Attribute {
	public string TableName { get; set; }
	public SugarTable(string tableName) { TableName = tableName; }
}

/// <summary>Maps a property to a column; without it the property name is the column.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class SugarColumn : Attribute {
	public string ColumnName { get; set; }
	public bool IsPrimaryKey { get; set; }
	public bool IsIgnore { get; set; }
	public bool IsIdentity { get; set; }
	public bool IsNullable { get; set; }
}

public enum NavigateType { OneToOne, OneToMany, ManyToOne }

/// <summary>A navigation property: filled by IncludesAllFirstLayer, never a column.
/// For OneToMany the name is the child's property that holds this entity's key.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class Navigate : Attribute {
	public NavigateType NavigateType { get; set; }
	public string Name { get; set; }
	public Navigate(NavigateType navigateType, string name) { NavigateType = navigateType; Name = name; }
}
