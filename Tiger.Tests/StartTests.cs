using Tiger.Business;
using Tiger.IBusiness;
using Xunit;

namespace Tiger.Tests;

[Collection("host")]
public class StartTests(HostFixture host) {
	[Fact]
	public void StartRunsMonitorsAndServices() {
		Assert.NotNull(BizContext.InterfaceService);
		Assert.NotNull(host.Resolve<IBiz>().DB());
	}
}
