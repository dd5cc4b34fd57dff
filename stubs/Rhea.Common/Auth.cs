// Stand-in for the maker's framework (Rhea.Common): the authorisation types the entities and DbExtension use.
namespace Rhea.Common;

/// <summary>A table whose rows carry organisation, product and warehouse codes.</summary>
public interface iTableHasAuth {
	string AUTH_ORG { get; }
	string AUTH_PROD { get; }
	string AUTH_WH { get; }
}

/// <summary>Whose codes a query is narrowed to (see DbExtension.ByAuth).</summary>
public class AuthOption {
	public string UserId { get; set; }
	public string CurOrg { get; set; }
	public string OrgCode { get; set; }
	public string ProdCode { get; set; }
	public string WhCode { get; set; }
	public AuthOption GetOptions() => this;
}
