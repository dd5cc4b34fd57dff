using System.Text.RegularExpressions;
using Rhea.Common;
using SqlSugar;

namespace Tiger.Model;

/// <summary>A code rule; its parts are Details, in RULE_SEQ order.</summary>
public class BAS_CODE_RULE : DbEntity {
	public string RULE_CODE { get; set; }
	public int PRIORITY { get; set; }
	[Navigate(NavigateType.OneToMany, nameof(BAS_CODE_DTL.RULE_ID))]
	public List<BAS_CODE_DTL> Details { get; set; }
	Regex _groupRegex;
	/// <summary>The whole code: one group per detail, named by its RULE_SEQ, each holding the
	/// detail's pattern REPEAT_TIMES times.</summary>
	[SugarColumn(IsIgnore = true)]
	public Regex GroupRegex => _groupRegex ??= new Regex("^" + string.Concat(Details.OrderBy(q => q.RULE_SEQ)
		.Select(q => $"(?<{q.RULE_SEQ}>(?:{q.Pattern()}){{{q.REPEAT_TIMES}}})")) + "$");
}

/// <summary>One part of a code rule.</summary>
public class BAS_CODE_DTL : DbEntity {
	/// <summary>DB names the ColumnTables part: Generate checks its arguments with CheckDB (which acts on DB
	/// parts only) and keys serials by them, and Verify checks DB parts against CHECK_TABLE.</summary>
	public enum DATA_TYPEs { String, Enum, Number, Date, Time, SerialNumber, ColumnTables, EditComboBox, SN = SerialNumber, DB = ColumnTables }
	public enum SERIAL_RESETs { ByNone, ByDay, ByWeek, ByMonth, ByYear, ByMax }
	public string RULE_ID { get; set; }
	public int RULE_SEQ { get; set; }
	public int DATA_TYPE { get; set; }
	/// <summary>Date/time format of a Date or Time part (yyyy, yy, q, m, mm, ww, dd, dy, hh, mi, ss, fff).</summary>
	public string DATA_CASE { get; set; }
	/// <summary>Length of one value of the part; for a serial, the width it is padded to.</summary>
	public int CHECK_LENGTH { get; set; }
	public string CHECK_TABLE { get; set; }
	public string CHECK_FIELD { get; set; }
	public int REPEAT_TIMES { get; set; }
	public int SERIAL_MIN { get; set; }
	public int SERIAL_MAX { get; set; }
	public int SERIAL_INTERVAL { get; set; }
	public string SERIAL_IGNORE { get; set; }
	public int SERIAL_RESET { get; set; }
	/// <summary>The part's value while a code is verified or generated.</summary>
	[SugarColumn(IsIgnore = true)]
	public string CodeValue { get; set; }
	Regex _regex;
	/// <summary>Matches one value of the part (an argument passed to Generate).</summary>
	[SugarColumn(IsIgnore = true)]
	public Regex Regex => _regex ??= new Regex($"^(?:{Pattern()})$");

	/// <summary>The pattern of one value, as Generate writes it.</summary>
	internal string Pattern() {
		var len = CHECK_LENGTH;
		switch ((DATA_TYPEs)DATA_TYPE) {
			case DATA_TYPEs.Date:
			case DATA_TYPEs.Time:
				return DATA_CASE switch {
					"yyyy" => @"\d{4}",
					"yy" or "mm" or "ww" or "dd" or "hh" or "mi" or "ss" => @"\d{2}",
					"fff" => @"\d{3}",
					"q" => "[1-4]",
					"m" => "[1-9A-C]",
					"dy" => "[0-6]",
					_ => "",
				};
			case DATA_TYPEs.Number:
				return len > 0 ? $@"\d{{{len}}}" : @"\d+";
			case DATA_TYPEs.SerialNumber:
				// A number wider than CHECK_LENGTH is written whole.
				return len > 0 ? $@"\d{{{len},}}" : @"\d+";
			default:
				return len > 0 ? $".{{{len}}}" : ".+?";
		}
	}
}

/// <summary>The serial counter of one serial part and key.</summary>
public class BAS_CODE_GEN : DbEntity {
	public string RULE_ID { get; set; }
	public string RULE_DTL_ID { get; set; }
	public string SERIAL_KEY { get; set; }
	public DateTime SERIAL_DATE { get; set; }
	public int SERIAL_VALUE { get; set; }
	public DateTime LAST_GEN_DATE { get; set; }
	public string LAST_HIS_ID { get; set; }
}

/// <summary>A generated code.</summary>
public class BAS_CODE_HIS : DbEntity {
	public string RULE_ID { get; set; }
	public string GEN_CODE { get; set; }
	public DateTime GEN_DATE { get; set; }
}

public class BAS_ITEM : DbEntity, iTableHasAuth {
	public string ITEM_CODE { get; set; }
	public string DEFAULT_ROUTE { get; set; }
	public string AUTH_ORG { get; set; }
	public string AUTH_PROD { get; set; }
	public string AUTH_WH { get; set; }
}

public class BAS_DEFECT { }
public class BAS_DEFECT_GRP { }
