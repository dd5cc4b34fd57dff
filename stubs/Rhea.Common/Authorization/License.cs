// Stand-in for the maker's framework (Rhea.Common.Authorization): what a licence grants.
namespace Rhea.Common.Authorization;

public class License {
	public string ProjectName { get; set; }
	public string MachineCode { get; set; }
	public DateTime ExpiryDate { get; set; }
	public DateTime TrialExpiryDate { get; set; }
}
